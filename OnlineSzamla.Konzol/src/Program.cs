/*
 * Runs a console job that opens a Postgres connection, builds the owner object with up to five
 * attempts on socket failures, runs one batch of operations and then loops forever. Each loop pass
 * sends a heartbeat every 30 seconds and reruns the batch once the counted time reaches a
 * configured interval. The batch goes ahead only when a database check returns zero, marks a
 * start, logs, sends invoices, queries their status and checks partner tax numbers. The static
 * connection and owner fields are set in Main and then read by every logging and operation call.
 */
using Soltetor.OnlineSzamla.Data;
using Soltetor.Utils;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace OnlineSzamla.Konzol
{
    class Program
    {
        /// <summary>
        /// Assigned once in Main; if its construction throws, it stays null and that null is still
        /// handed to the error logging.
        /// </summary>
        private static PostgresConnection pc;
        /// <summary>
        /// May still be null when errors are logged before Main manages to build it; it is passed
        /// on unchanged.
        /// </summary>
        private static Tulajdonos tulajdonos;

        /// <summary>
        /// Passed as a callback to the managers, so their progress messages reach both the debug
        /// log and the console.
        /// </summary>
        private static void LogInfo(string message)
        {
            MultiDebug.WriteInfo(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Sends one exception to the debug log, two database-backed logs and the console, in that
        /// order.
        /// </summary>
        private static void LogException(Exception ex)
        {
            MultiDebug.WriteException(ex);
            Fendalor.FendalorHibaNaplozas(tulajdonos, $"program:38: {ex.GetType().Name} Message : {ex.Message} Detail: {ex.StackTrace.ToString()}");
            Fendalor.HibaNaplozas(pc, $"{ex.GetType().Name} Message : {ex.Message}");
            Console.WriteLine(ex.ToString());
        }

        /// <summary>
        /// Returns null when the error body cannot be extracted, after logging that secondary
        /// failure; callers treat null as having no parsed error and log the original exception
        /// instead.
        /// </summary>
        private static GeneralErrorResponse GetWebErrorResponse(WebException ex)
        {
            GeneralErrorResponse error = null;
            try
            {
                error = ex.GetWebErrorResponse();
            }
            catch (NullReferenceException exNull)
            {
                LogException(exNull);
            }
            catch (Exception exc)
            {
                LogException(exc);
            }
            return error;
        }

        private static void Kuldes()
        {
            try
            {
                InvoiceManager.SzamlakKuldese(pc, tulajdonos, LogInfo);
                // Reached only when sending finished without throwing.
                LogInfo("A számlák küldése megtörtént!");
            }
            catch (WebException exWeb)
            {
                GeneralErrorResponse error = GetWebErrorResponse(exWeb);
                if (error != null)
                {
                    Console.WriteLine(error.result.message);
                    // A parsed error is printed and written to a file, and in that case the
                    // original exception is not passed to LogException.
                    error.LogErrorToFile();
                }
                else
                {
                    LogException(exWeb);
                }
            }
            catch (Exception exc)
            {
                LogException(exc);
            }
        }

        private static void Fogadas()
        {
            try
            {
                InvoiceManager.SzamlakAllapotanakLekerdezese(pc, tulajdonos, LogInfo);
                LogInfo("A számlák állapotának lekérdezése megtörtént!");
            }
            catch (WebException exWeb)
            {
                GeneralErrorResponse error = GetWebErrorResponse(exWeb);
                if (error != null)
                {
                    // Unlike sending, a parsed error from the status query is only printed and not
                    // written to a file.
                    Console.WriteLine(error.result.message);
                }
                else
                {
                    LogException(exWeb);
                }
            }
            catch (Exception exc)
            {
                LogException(exc);
            }            
        }

        private static void MuveletekFuttatasa()
        {
            try
            {
                Directories.CreateXMLDirectory();

                // The start marker is set before the steps run. If the logging step throws, the
                // outer catch skips every step after it, while sending and querying catch their
                // own errors.
                if (Fendalor.OnlineSzamlaKuldoProgramKommunikacioFolyamatban(pc) == 0)
                {
                    Fendalor.OnlineSzamlaKuldoProgramKommunikacioKezdetJelzo(pc);

                    Console.WriteLine("Fendalor naplózás indul!");
                    Fendalor.FendalorNaplozas(pc, tulajdonos);

                    Console.WriteLine("Számlák küldése indul!");
                    Kuldes();


                    Console.WriteLine("Számlák fogadása indul!");
                    Fogadas();

                    Console.WriteLine("Partner adószámok ellenőrzése indul!");
                    TaxPayerManager.PartnerAdoszamokEllenorzese(pc, LogInfo);
                    
                }
                else
                {
                    Console.WriteLine("Az indítás nem lehetséges! (nem régen indult egy kommunikációs folyamat)");
                }
                
            }
            catch (Exception exc)
            {
                LogException(exc);
            }
        }

        static void Main(string[] args)
        {
            try
            {
                pc = new PostgresConnection();
                // If the connection or debug init fails, the program logs and exits, with the
                // owner still null at that point.
                MultiDebug.Init(pc.Database);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                MultiDebug.WriteException(exc);
                Fendalor.FendalorHibaNaplozas(tulajdonos, $"program:164: {exc.GetType().Name} Message : {exc.Message} Detail: {exc.StackTrace.ToString()}");
                Fendalor.HibaNaplozas(pc, $"{exc.GetType().Name} Message : {exc.Message}");
                return;
            }
            // Built before the loop too, so that the loop's error logging gets the owner where it
            // can be built; a failure here meets the loop again.
            try { tulajdonos = new Tulajdonos(pc); } catch (Exception) { }
            // Trace: each socket failure raises the counter and waits 10 s while it is at most 5,
            // so attempts 1 to 5 run with four waits (40 s), and a fifth failure ends the program.
            int connectAttempt = 1;
            bool connected = false;
            do
            {
                try
                {
                    MultiDebug.WriteInfo($"Kapcsolódási kísérlet a szerverhez, {connectAttempt}.");
                    tulajdonos = new Tulajdonos(pc);
                    Directories.CreateXMLDirectory();
                    connected = true;
                }
                // Npgsql throws the SocketException as the inner exception.
                catch (Exception ex) when (ex is SocketException || ex.InnerException is SocketException)
                {
                    MultiDebug.WriteException(ex);
                    Fendalor.FendalorHibaNaplozas(tulajdonos, $"program:191: {ex.GetType().Name} Message : {ex.Message} Detail: {ex.StackTrace.ToString()}");
                    Fendalor.HibaNaplozas(pc, $"{ex.GetType().Name} Message : {ex.Message}");
                    connectAttempt++;
                    if (connectAttempt <= 5)
                    {
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        MultiDebug.WriteError($"A program végzetes kapcsolódási hiba miatt leáll.");
                        return;
                    }
                }
                catch (Exception exc)
                {
                    MultiDebug.WriteException(exc);
                    Fendalor.FendalorHibaNaplozas(tulajdonos, $"program:213: {exc.GetType().Name} Message : {exc.Message} Detail: {exc.StackTrace.ToString()}");
                    Fendalor.HibaNaplozas(pc, $"{exc.GetType().Name} Message : {exc.Message}");
                    return;
                }
            } while (connected != true);

            MultiDebug.WriteInfo("A program elindult");
            Console.WriteLine("A program elindult");
            // The interval is read once here and is not reloaded inside the loop.
            NavParameter navparam = new NavParameter(pc);
            MuveletekFuttatasa();
            // Only sleep time is added, so time spent on the heartbeat or on the batch makes the
            // real period longer.
            int ido = 0;    //ms.
            while (true)
            {
                try
                {
                    Console.WriteLine("Jelenlét jelző futtatása...");
                    Fendalor.OnlineSzamlaKuldoProgramMukodesJelzo(pc);
                }
                catch(Exception exc)
                {
                    // A failed heartbeat is logged and the loop keeps going.
                    LogException(exc);
                    
                }
                Thread.Sleep(30000);
                ido += 30000;
                    // RepeatTimer is in seconds: a value of 300 gives 300000 ms, so the batch
                    // reruns after every tenth heartbeat. A value of zero or less makes the
                    // condition true on every pass, so the batch then runs every 30 s.
                    if (ido >= navparam.RepeatTimer * 1000)
                    {
                        MuveletekFuttatasa();
                        ido = 0;
                    }
            }
            
        }
    }
}
