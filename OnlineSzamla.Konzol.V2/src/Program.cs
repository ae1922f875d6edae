/*
 * Sets up a shared database connection and owner object, then runs a work cycle and repeats it for
 * the life of the process. The cycle sends invoices, queries their status and checks partner tax
 * numbers. Main stores the connection and owner in static fields that every helper and log call
 * reads. It then loops forever: every 30 s it writes a presence signal, and once enough time has
 * built up against navParameter.RepeatTimer it runs the cycle again. Each stage catches its own
 * exceptions, so a failure is logged and the loop goes on.
 */
using System;
using System.Threading;
using Soltetor.OnlineSzamla.Data.Base;
using Soltetor.OnlineSzamla.Data.V2;
using Soltetor.Utils;

namespace OnlineSzamla.Konzol.V2 {
    class Program {

        private static PostgresConnection pc;
        private static Tulajdonos tulajdonos;
        private static InvoiceManager manager;

        private static void LogInfo(string message) {
            MultiDebug.WriteInfo(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Sends one exception to four sinks: MultiDebug, both Fendalor logs and the console. The
        /// Fendalor calls read the current static tulajdonos and pc, so they see whatever state
        /// Main has reached.
        /// </summary>
        private static void LogException(Exception ex) {
            MultiDebug.WriteException(ex);
            Fendalor.FendalorHibaNaplozas(tulajdonos, $"program:38: {ex.GetType().Name} Message : {ex.Message} Detail: {ex.StackTrace}");
            Fendalor.HibaNaplozas(pc, $"{ex.GetType().Name} Message : {ex.Message}");
            Console.WriteLine(ex.ToString());
        }

        /// <summary>
        /// Returns null when reading the error body from the WebException throws. That exception is
        /// logged here, and callers then fall back to logging the original WebException.
        /// </summary>
        private static GeneralErrorResponse GetWebErrorResponse(System.Net.WebException ex) {
            GeneralErrorResponse result = null;
            try {
                result = ex.GetWebErrorResponse();
            } catch (System.NullReferenceException nex) {
                LogException(nex);
            } catch (Exception lex) {
                LogException(lex);
            }
            return result;
        }

        /// <summary>
        /// A new InvoiceManager is built on each call and kept in the shared field. Catching
        /// everything here lets the cycle continue to the status query even if sending fails.
        /// </summary>
        private static void Kuldes() {
            try {
                manager = new InvoiceManager(pc, LogInfo);
                manager.SzamlakKuldese();
                LogInfo("A számlák küldése megtörtént!");
            } catch (System.Net.WebException wex) {
                var webErrorResponse = GetWebErrorResponse(wex);
                if (webErrorResponse != null) {
                    Console.WriteLine(webErrorResponse.result.message);
                    // Only the send path writes the parsed web error to a file; Fogadas prints the
                    // message alone.
                    webErrorResponse.LogErrorToFile();
                } else {
                    LogException(wex);
                }
            } catch (Exception ex) {
                LogException(ex);
            }
        }

        /// <summary>
        /// Uses the same error handling as Kuldes, but a parsed web error is printed to the console
        /// and not written to a file.
        /// </summary>
        private static void Fogadas() {
            try {
                manager = new InvoiceManager(pc, LogInfo);
                manager.SzamlakAllapotanakLekerdezese();
                LogInfo("A számlák állapotának lekérdezése megtörtént!");
            } catch (System.Net.WebException wex) {
                var webErrorResponse = GetWebErrorResponse(wex);
                if (webErrorResponse != null) {
                    Console.WriteLine(webErrorResponse.result.message);
                } else {
                    LogException(wex);
                }

            } catch (Exception ex) {
                LogException(ex);
            }
        }

        /// <summary>
        /// The whole cycle is gated by the check against pc and runs only when it returns 0. Any
        /// other value skips every step and prints a console notice. Stages run in a fixed order.
        /// Kuldes and Fogadas swallow their own errors. An exception from the start marker, the
        /// Fendalor logging or the partner check ends the cycle at that point and goes to the outer
        /// catch.
        /// </summary>
        private static void MuveletekFuttatasa() {
            try {
                Directories.CreateXMLDirectory();
                if (Fendalor.OnlineSzamlaKuldoProgramKommunikacioFolyamatban(pc) == 0) {
                    Fendalor.OnlineSzamlaKuldoProgramKommunikacioKezdetJelzo(pc);
                    Console.WriteLine("Fendalor naplózás indul!");
                    Fendalor.FendalorNaplozas(pc, tulajdonos);
                    Console.WriteLine("Számlák küldése indul!");
                    Kuldes();
                    Console.WriteLine("Számlák fogadása indul!");
                    Fogadas();
                    Console.WriteLine("Partner adószámok ellenőrzése indul!");
                    TaxPayerManager.PartnerAdoszamokEllenorzese(pc, LogInfo);
                } else {
                    Console.WriteLine("Az indítás nem lehetséges! (nem régen indult egy kommunikációs folyamat)");
                }
            } catch (Exception ex) { LogException(ex); }
        }

        static void Main(string[] args) {
            try {
                // If the connection or MultiDebug setup fails, the program logs and exits at once
                // with no retry. tulajdonos is still unset at this point.
                pc = new PostgresConnection();
                MultiDebug.Init(pc.Database);
            } catch (Exception Ex) {
                Console.WriteLine(Ex.Message);
                MultiDebug.WriteException(Ex);
                Fendalor.FendalorHibaNaplozas(tulajdonos, $"program:164: {Ex.GetType().Name} Message : {Ex.Message} Detail: {Ex.StackTrace}");
                Fendalor.HibaNaplozas(pc, $"{Ex.GetType().Name} Message : {Ex.Message}");
                return;
            }

            // Built here as well as in the loop, so that error logging in the loop's catch blocks
            // gets a non-null owner where it can be built; a failure here meets the loop again.
            try { tulajdonos = new Tulajdonos(pc); } catch (Exception) { }

            var connectAttempts = 1;
            var connected = false;
            // Retries connecting while a SocketException is thrown (Npgsql wraps it as the inner
            // exception), waiting 10 s between attempts.
            // After the fifth failure the program exits, so there are at most five attempts. Any
            // other exception ends the program at once.
            do {
                try {
                    MultiDebug.WriteInfo($"Kapcsolódási kísérlet a szerverhez, {connectAttempts}.");
                    tulajdonos = new Tulajdonos(pc);
                    Directories.CreateXMLDirectory();
                    // This flag means the connection succeeded and ends the
                    // retry loop.
                    connected = true;
                } catch (Exception sex) when (sex is System.Net.Sockets.SocketException || sex.InnerException is System.Net.Sockets.SocketException) {
                    MultiDebug.WriteException(sex);
                    Fendalor.FendalorHibaNaplozas(tulajdonos, $"program:191: {sex.GetType().Name} Message : {sex.Message} Detail: {sex.StackTrace}");
                    Fendalor.HibaNaplozas(pc, $"{sex.GetType().Name} Message : {sex.Message}");
                    connectAttempts++;
                    if (connectAttempts <= 5) {
                        Thread.Sleep(10000);
                    } else {
                        MultiDebug.WriteError("A program végzetes kapcsolódási hiba miatt leáll.");
                        return;
                    }
                } catch (Exception ex) {
                    MultiDebug.WriteException(ex);
                    Fendalor.FendalorHibaNaplozas(tulajdonos, $"program:213: {ex.GetType().Name} Message : {ex.Message} Detail: {ex.StackTrace}");
                    Fendalor.HibaNaplozas(pc, $"{ex.GetType().Name} Message : {ex.Message}");
                    return;
                }
            } while (!connected);

            MultiDebug.WriteInfo("A program elindult");
            Console.WriteLine("A program elindult");

            // Read once, so RepeatTimer stays fixed for the life of the process.
            var navParameter = new NavParameter(pc);

            // The first cycle runs straight away, before the first presence signal.
            MuveletekFuttatasa();
            var timerVal = 0;
            while (true) {
                try {
                    Console.WriteLine("Jelenlét jelző futtatása...");
                    Fendalor.OnlineSzamlaKuldoProgramMukodesJelzo(pc);
                } catch (Exception ex) {
                    LogException(ex);
                }
                Thread.Sleep(30 * 1000);
                timerVal += (30 * 1000);
                // The check runs only after each 30 s sleep, so the interval rounds up to a
                // multiple of 30 s. With RepeatTimer = 45, timerVal reaches 60000 ≥ 45000 after
                // the second sleep, giving 60 s. Any value of 30 or below runs the cycle after
                // every sleep.
                if (timerVal >= (navParameter.RepeatTimer * 1000)) {
                    MuveletekFuttatasa();
                    timerVal = 0;
                }
            }
        }
    }
}
