/*
 * Sends invoices that are waiting to go to the NAV service and later polls the service for their
 * processing status, using the nav_invoices table to track each send. SzamlakKuldese marks and
 * selects source rows that are due, generates an invoice XML file for each eligible row and posts
 * it through ManageInvoice. When the reply is OK, LogManageInvoice inserts a nav_invoices row with
 * status '0' and the returned transaction id. SzamlakAllapotanakLekerdezese reads the rows still
 * at '0' and queries each one through QueryInvoiceStatus. LogQueryInvoiceStatus overwrites a row
 * only once its status is DONE or ABORTED. Both request methods write the serialized request and
 * the raw response under Directories.XMLDirectory, with file names keyed by the request id.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

using Soltetor.Utils;
using Soltetor.OnlineSzamla.Communication.Base;

using Soltetor.OnlineSzamla.Communication.V3;
using Npgsql;
using Soltetor.OnlineSzamla.Data.Base;
using NpgsqlTypes;

namespace Soltetor.OnlineSzamla.Data.V3
{
    /// <summary>
    /// Számlakezelő osztály
    /// </summary>
    public class InvoiceManager
    {
        /// <summary>
        /// Supplies connection strings and MainProgramName. Each database method opens its own
        /// NpgsqlConnection from it instead of sharing one open connection.
        /// </summary>
        private PostgresConnection pc;
        /// <summary>
        /// Receives progress and error messages, and is also handed to the invoice XML generator in
        /// SzamlakKuldese.
        /// </summary>
        private Action<string> LogInfo;
        /// <summary>
        /// Its InvoiceEnvironment selects which endpoint URL URLBuilder returns for each operation.
        /// </summary>
        private NavParameter navParameter;

        /// <summary>
        /// Owner data built once from the connection. It feeds every request's user header, the XML
        /// generator and the Fendalor error log.
        /// </summary>
        private Tulajdonos tulajdonos;

        /// <summary>
        /// Számlakezelő osztály konstruktora
        /// </summary>
        public InvoiceManager(
            PostgresConnection pc,
            Action<string> logInfo)
        {
            this.pc = pc;
            this.LogInfo = logInfo;

            // Both objects are created here once, so every send and every status query in this
            // instance reuses the same owner and parameter data.
            this.tulajdonos = new Tulajdonos(this.pc);
            this.navParameter = new NavParameter(this.pc);
        }

        /// <summary>
        /// Számlák küldése
        /// </summary>
        private ManageInvoiceResponse ManageInvoice(
            string invoiceFileName,
            ManageInvoiceOperationType invoiceOperation)
        {
            // Exchange token lekérdezése
            ExchangeToken et = new ExchangeToken(this.pc);
            // A new exchange token is fetched for every manage call. The status query below sends
            // no token.
            string token = et.Token;

            // RequestId kérése
            RequestId reqId = new RequestId(this.pc);
            // One request id is used in both headers and in the request and response file names,
            // so the two files of a single call can be matched by that id.
            string requestId = reqId.Value;

            // Reads the file the generator just wrote. Its UTF-8 bytes go base64-encoded into the
            // user header and as raw bytes into invoiceData.
            string xmlInvoice = File.ReadAllText(invoiceFileName);
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(xmlInvoice);
            string base64content = Convert.ToBase64String(utf8Bytes);

            // One timestamp is taken, so the basic header and the user header carry the same
            // moment.
            DateTime requestTimestamp = DateHelper.GetUTCTime();

            // Request összeállízása
            ManageInvoiceRequest invoiceRequest = new ManageInvoiceRequest()
            {
                header = new BasicHeaderType(requestId, requestTimestamp),
                user = new UserHeaderType(requestId, requestTimestamp, tulajdonos, invoiceOperation, base64content),
                software = new SoftwareType(this.pc),
                exchangeToken = token,
                invoiceOperations = new InvoiceOperationListType()
                {
                    compressedContent = false,
                    invoiceOperation = new InvoiceOperationType[] {
                        new InvoiceOperationType()
                        {
                            // Each request carries exactly one invoice operation, numbered 1, with
                            // uncompressed content.
                            index = 1,
                            invoiceOperation = invoiceOperation,
                            invoiceData = Encoding.UTF8.GetBytes(xmlInvoice)
                        }
                   }
                }
            };

            #region XML beállítások

            // Because the request id is in the name, each call gets its own file. FileMode.Create
            // replaces any file that already has the same name.
            string requestFileName = $"{Directories.XMLDirectory}/manage_inv_request_{requestId}.xml";

            XmlSerializer serializer = new XmlSerializer(typeof(ManageInvoiceRequest));

            using (FileStream file = new FileStream(requestFileName, FileMode.Create))
            {
                serializer.Serialize(file, invoiceRequest);
            }

            // The file is modified after serialization and before sending. Send takes the file
            // name, so the modified file is what goes out, not the in-memory object.
            XMLModifier.ModifyXMLFile(requestFileName);

            #endregion

            #region Kommunikáció
            // The endpoint depends on both the configured environment and the operation kind.
            RequestSender requestSender = new RequestSender(
                URLBuilder.GetURL(navParameter.InvoiceEnvironment, InvoiceOperation.ManageInvoice));

            // Request küldése
            string response = requestSender.Send(requestFileName);

            // Response fogadása 
            string responseFileName = $"{Directories.XMLDirectory}/manage_inv_response_{requestId}.xml";
            // The raw response is stored before it is parsed, so it stays on disk even if
            // deserialization throws.
            File.WriteAllText(responseFileName, response);
            #endregion

            #region XML visszafejtés

            XmlSerializer newSerializer = new XmlSerializer(typeof(ManageInvoiceResponse));
            ManageInvoiceResponse result = null;

            using (StringReader reader = new StringReader(response))
            {
                // The as cast gives null if the deserialized object is not a
                // ManageInvoiceResponse.
                result = newSerializer.Deserialize(reader) as ManageInvoiceResponse;
            }

            #endregion

            // No funcCode check is done here. SzamlakKuldese inspects the result and decides
            // whether to log the send or report an error.
            return result;
        }

        /// <summary>
        /// Records an accepted send. fej_kod links the row to the source record, and the literal
        /// status '0' marks it as waiting for the status query. After this insert, the selection in
        /// SzamlakKuldese skips the record as long as deleted_trans is 0.
        /// </summary>
        private void LogManageInvoice(
            int fejKod,
            ManageInvoiceResponse result,
            string invoiceFileName)
        {
            using (NpgsqlConnection logConn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                logConn.Open();

                NpgsqlCommand insertCommand = new NpgsqlCommand(@"insert into nav_invoices
                      (fej_kod,
                       transaction_id,
                       send_timestamp,
                       invoice_status,
                       inv_request,
                       inv_response)

                      values
                       
                      (:fej_kod,
                       :transaction_id,
                       now(),
                       '0',
                       :inv_request,
                       :inv_response)", logConn);

                insertCommand.Parameters.AddWithValue("fej_kod", fejKod);
                insertCommand.Parameters.AddWithValue("transaction_id", result.transactionId);
                // inv_request stores the invoice XML read again from its file, not the serialized
                // request envelope.
                insertCommand.Parameters.AddWithValue("inv_request", NpgsqlDbType.Bytea,
                    Encoding.UTF8.GetBytes(File.ReadAllText(invoiceFileName)));

                // The response is serialized again from the deserialized object, so inv_response
                // holds this re-serialized form rather than the raw text saved in the response
                // file.
                XmlSerializer serializer = new XmlSerializer(typeof(ManageInvoiceResponse));
 
                var respXml = string.Empty;

                using (StringWriter writer = new StringWriter())
                {
                    serializer.Serialize(writer, result);
                    respXml = writer.ToString();
                }

                insertCommand.Parameters.AddWithValue("inv_response", NpgsqlDbType.Bytea,
                    Encoding.UTF8.GetBytes(respXml));

                insertCommand.ExecuteNonQuery();

                logConn.Close();
            }
        }


        /// <summary>
        /// Számlák küldése
        /// </summary>
        public void SzamlakKuldese()
        {
            // Marking runs before the count and the selection, so both of them see its result.
            SzamlaMuveletek.KuldendoSzamlakJelolese(this.pc);

            // With nothing to send, the method returns before opening a data connection.
            if (SzamlaMuveletek.KuldendoSzamlakSzama(this.pc) == 0)
            {
                LogInfo("Nincs küldendő számla...");
                return;
            }

            using (NpgsqlConnection dataConn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                dataConn.Open();

                // This is the default query for raktar_mozgas_fej. feloras becomes true once more
                // than 30 minutes have passed since kelte plus c_time. For example, a record
                // stamped 10:00 is first eligible on a run after 10:30.
                var selectText =
                "select rmf.kod, rmf.sztornozott_bizonylat_kod, ((current_timestamp - to_timestamp(rmf.kelte||' '||rmf.c_time, 'YYYY-MM-DD hh24:mi:ss')) > '30 min') as feloras ";

                // For the two szamla-based programs, the storno reference is the kod of the szamla
                // whose bizonylatszam matches, and only when szamla_sztornozo is true. Otherwise
                // coalesce yields 0. feloras is fixed true, so these rows are not delayed.
                if (this.pc.MainProgramName == "TH_Szamla")
                    selectText = @"select rmf.kod,
                         coalesce((SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)),0) as sztornozott_bizonylat_kod,
                          true as feloras 
";
                else if (this.pc.MainProgramName == "Ber_Szamla")
                    selectText = @"SELECT rmf.kod,
                          coalesce((SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)),0) as sztornozott_bizonylat_kod,
                          true as feloras 
";

                // The table is picked by program name and always aliased rmf, so either select
                // text fits. The LEFT JOIN with the null test keeps rows with nav_kuldendo > 0
                // that have no nav_invoices row with deleted_trans 0.
                string kuldendoLekerdezes = selectText +
                    $@"        FROM {(pc.MainProgramName != "TH_Szamla" && pc.MainProgramName != "Ber_Szamla" ? "raktar_mozgas_fej rmf" : "szamla rmf")}
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = rmf.kod) AND (nav_invoices.deleted_trans = 0)
                       WHERE (rmf.nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)
                        order by rmf.kod";

                NpgsqlCommand kuldendoCommand = new NpgsqlCommand(kuldendoLekerdezes, dataConn);

                using (NpgsqlDataReader kuldendoReader = kuldendoCommand.ExecuteReader())
                {
                    while (kuldendoReader.Read())
                    {
                        // Both codes are read through ToString and int.Parse. A storno reference
                        // of 0 means the row is an ordinary invoice.
                        int kod = int.Parse(kuldendoReader["KOD"].ToString());
                        int sztornozottBizonylatkod = int.Parse(kuldendoReader["sztornozott_bizonylat_kod"].ToString());

                        // Ha a sztornó esedékes vagy elküldött, akkor sztornó is küldhető
                        int sztornozottKuldesiAllapot = SzamlaMuveletek.NavFeldolgozasAllapot(this.pc, sztornozottBizonylatkod);
                        // Ha nincs számla, akkor küldendő, ha van számla sztornó, akkor csak a számla küldése után
                        int sztornozottKuldendoAllapot = SzamlaMuveletek.NavKuldendoLekerdezes(this.pc, sztornozottBizonylatkod);
                        // The boolean column arrives as "True" or "False", which bool.Parse
                        // accepts.
                        bool feloras = bool.Parse(kuldendoReader["feloras"].ToString());
                        

                        // A row is sent only if it is not a storno (referenced code 0), or its
                        // referenced invoice either needs no sending (0) or needs sending (1) and
                        // already has a processing state above 0; in every case feloras must also
                        // be true.
                        if ((sztornozottBizonylatkod == 0 || (
                            sztornozottBizonylatkod > 0 &&
                            (sztornozottKuldendoAllapot == 0 || (sztornozottKuldendoAllapot == 1 && sztornozottKuldesiAllapot > 0)))) && feloras)
                        {
                            // A skipped row leaves no nav_invoices row, so the next run selects it
                            // again. For example, a storno whose original needs sending (1) but
                            // has processing state 0 waits until that state rises above 0.
                            string invoiceFileName = $"{Directories.XMLDirectory}/invoice_rmf_{kod}.xml";
                            ManageInvoiceOperationType invoiceOperation;
                            // The generator writes the XML to invoiceFileName and sets the
                            // operation type through the out parameter. ManageInvoice then reads
                            // that same path.
                            FendalorData.SzamlaXMLGeneralasa(this.pc, this.tulajdonos, invoiceFileName, kod, LogInfo, out invoiceOperation);
                            
                            ManageInvoiceResponse result = ManageInvoice(invoiceFileName, invoiceOperation);

                            // Naplózás

                            if (result.result.funcCode == FunctionCodeType.OK)
                            {
                                // A separate connection is opened inside, because dataConn is
                                // still busy with the open reader.
                                LogManageInvoice(kod, result, invoiceFileName);
                            }
                            else
                            {
                                // On an error reply no nav_invoices row is written, so the record
                                // is selected again on the next run. The message goes to the log
                                // callback and to both Fendalor logs.
                                LogInfo($"Hiba történt: {result.result.errorCode} {result.result.message}");
                                Fendalor.FendalorHibaNaplozas(this.tulajdonos, $"InvoiceManager:452: {result.result.errorCode} {result.result.message}");
                                Fendalor.HibaNaplozas(this.pc, $"NAV küldés hiba történt: {result.result.errorCode} {result.result.message}");

                            }
                        }
                        
                    }
                }

                dataConn.Close();
            }
        }

        /// <summary>
        /// Számlák allapotának ellenőrzése a NAV-tól
        /// </summary>
        private QueryTransactionStatusResponse QueryInvoiceStatus(string queryTransactionId)
        {
           
            // RequestId kérése
            RequestId reqId = new RequestId(this.pc);
            // The status request has no exchange token, and its user header is built without an
            // operation or content. The request id only names the files and fills the headers.
            string requestId = reqId.Value;

            DateTime requestTimestamp = DateHelper.GetUTCTime();


            // Request összeállízása
            QueryTransactionStatusRequest statusRequest = new QueryTransactionStatusRequest()
            {
                header = new BasicHeaderType(requestId, requestTimestamp),
                user = new UserHeaderType(requestId, requestTimestamp, this.tulajdonos),
                software = new SoftwareType(this.pc),
                transactionId = queryTransactionId,
                returnOriginalRequest = true

              
            };

            #region XML beállítások

            // The request asks the service to return the original request, so that copy ends up in
            // the inv_stat_response column.
            string requestFileName = $"{Directories.XMLDirectory}/query_transaction_status_request_{requestId}.xml";

            XmlSerializer serializer = new XmlSerializer(typeof(QueryTransactionStatusRequest));

            using (FileStream file = new FileStream(requestFileName, FileMode.Create))
            {
                serializer.Serialize(file, statusRequest);
            }

            // As with the manage request, the modified file on disk, not the object, is what gets
            // sent.
            XMLModifier.ModifyXMLFile(requestFileName);

            #endregion

            #region Kommunikáció
            RequestSender requestSender = new RequestSender(
                URLBuilder.GetURL(this.navParameter.InvoiceEnvironment, InvoiceOperation.QueryTransactionStatus));


            // Request küldése
            string response = requestSender.Send(requestFileName);

            // Response fogadása 
            string responseFileName = $"{Directories.XMLDirectory}/query_transaction_status_response_{requestId}.xml";
            // The raw response is saved before parsing, just as in ManageInvoice.
            File.WriteAllText(responseFileName, response);
            #endregion

            #region XML visszafejtés

            XmlSerializer newSerializer = new XmlSerializer(typeof(QueryTransactionStatusResponse));
            QueryTransactionStatusResponse result = null;

            using (StringReader reader = new StringReader(response))
            {
                // A body of another type gives null here. The caller reads result.result directly.
                result = newSerializer.Deserialize(reader) as QueryTransactionStatusResponse;
            }

            #endregion

            // The result is returned unchecked. SzamlakAllapotanakLekerdezese checks funcCode and
            // invoiceStatus.
            return result;
        }

        /// <summary>
        /// Számlák allapotának naplozasa
        /// </summary>
        private void LogQueryInvoiceStatus(
            PostgresConnection pc,
            string transactionId,
            QueryTransactionStatusResponse result)
        {

            // Uses the pc passed in as a parameter. The only caller passes this instance's field.
            using (NpgsqlConnection logConn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                logConn.Open();

                NpgsqlCommand updateCommand = new NpgsqlCommand(@"update nav_invoices
                         set invoice_status = :invoice_status,
                             query_timestamp = now(),
                             inv_stat_response = :inv_stat_response,
                             warn_error_codes = :warn_error_codes,
                             abort_error_codes = :abort_error_codes
                       where transaction_id = :transaction_id", logConn);

                // Only the first processing result is read. Its invoiceStatus text replaces '0` on
                // every row that has this transaction id.
                updateCommand.Parameters.AddWithValue("invoice_status", result.processingResults.processingResult[0].invoiceStatus.ToString());
                updateCommand.Parameters.AddWithValue("transaction_id", transactionId);

                // Konverzió
                var warnErrorCodes = "";
                // A null message list leaves warnErrorCodes empty, so an empty string is stored
                // rather than null.
                if (result.processingResults.processingResult[0].businessValidationMessages != null)
                {
                    for(int ii = 0; ii < result.processingResults.processingResult[0].businessValidationMessages.Count(); ii++)
                    {
                        // Messages are joined with ", ", and each one is written as its result
                        // code, followed by ": " and the error code when present. For example,
                        // messages (A, e1) and (B, none) produce "A: e1, B".
                        warnErrorCodes = warnErrorCodes + (warnErrorCodes == "" ? "" : ", ") + result.processingResults.processingResult[0].businessValidationMessages[ii].validationResultCode.ToString();
                        if (result.processingResults.processingResult[0].businessValidationMessages[ii].validationErrorCode != null)
                        {
                            warnErrorCodes = warnErrorCodes + ": " + result.processingResults.processingResult[0].businessValidationMessages[ii].validationErrorCode.ToString();
                        }
                    }
                }

                // The list is capped at 1000 characters. A 1200-character list keeps only its
                // first 1000.
                warnErrorCodes = warnErrorCodes.Length <= 1000 ? warnErrorCodes : warnErrorCodes.Substring(0, 1000);
                updateCommand.Parameters.AddWithValue("warn_error_codes", warnErrorCodes);

                

                // Konverzió
                var abortErrorCodes = "";
                // Technical validation messages use the same joining and 1000-character cap, and
                // go into abort_error_codes.
                if (result.processingResults.processingResult[0].technicalValidationMessages != null)
                {
                    for (int ii = 0; ii < result.processingResults.processingResult[0].technicalValidationMessages.Count(); ii++)
                    {
                        abortErrorCodes = abortErrorCodes + (abortErrorCodes == "" ? "" : ", ") + result.processingResults.processingResult[0].technicalValidationMessages[ii].validationResultCode.ToString();
                        if (result.processingResults.processingResult[0].technicalValidationMessages[ii].validationErrorCode != null)
                        {
                            abortErrorCodes = abortErrorCodes + ": " + result.processingResults.processingResult[0].technicalValidationMessages[ii].validationErrorCode.ToString();
                        }
                    }
                }

                abortErrorCodes = abortErrorCodes.Length <= 1000 ? abortErrorCodes : abortErrorCodes.Substring(0, 1000);
                updateCommand.Parameters.AddWithValue("abort_error_codes", abortErrorCodes);

                XmlSerializer serializer = new XmlSerializer(typeof(QueryTransactionStatusResponse));

                var respStatXml = string.Empty;

                using (StringWriter writer = new StringWriter())
                {
                    serializer.Serialize(writer, result);
                    respStatXml = writer.ToString();
                }

                updateCommand.Parameters.AddWithValue("inv_stat_response", NpgsqlDbType.Bytea,
                    Encoding.UTF8.GetBytes(respStatXml));

                updateCommand.ExecuteNonQuery();

                logConn.Close();
            }
        }

        /// <summary>
        /// Számlák állapotának lekérdezése
        /// </summary>
        public void SzamlakAllapotanakLekerdezese()
        {
            // Polls every transaction that was accepted at send time but has not yet reached a
            // final status.
            using (NpgsqlConnection execConn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                execConn.Open();

                // '0' is the status LogManageInvoice writes on insert, so these are sent invoices
                // still waiting for a final status.
                string kuldesZalogLekerdezes =
                    @"select transaction_id
                        from nav_invoices
                       where invoice_status = '0'
                       order by transaction_id";

                using (NpgsqlCommand kuldesZalogCommand = new NpgsqlCommand(kuldesZalogLekerdezes, execConn))
                using (NpgsqlDataReader kuldesZalogReader = kuldesZalogCommand.ExecuteReader())
                {
                    while (kuldesZalogReader.Read())
                    {
                        var tranzId = kuldesZalogReader["TRANSACTION_ID"].ToString();
                        LogInfo?.Invoke($"{kuldesZalogReader["TRANSACTION_ID"].ToString()} tranzakció lekérdezése a NAV-tól");

                        var result = QueryInvoiceStatus(tranzId);

                        if (result.result.funcCode == FunctionCodeType.OK)
                        {
                            var invStatus = result.processingResults.processingResult[0].invoiceStatus.ToString();
                            // Any other status, or an error reply, leaves the row at '0', so it is
                            // queried again on the next run.
                            if (invStatus == "DONE" || invStatus == "ABORTED")
                                LogQueryInvoiceStatus(pc, tranzId, result);
                        }
                        else
                        {
                            // On an error reply the row is left unchanged. The error is reported
                            // the same way as a failed send.
                            LogInfo?.Invoke($"Hiba történt: {result.result.errorCode} {result.result.message}");
                            Fendalor.FendalorHibaNaplozas(this.tulajdonos, $"InvoiceManager:500: {result.result.errorCode} {result.result.message}");
                            Fendalor.HibaNaplozas(this.pc, $"NAV küldés hiba történt: {result.result.errorCode} {result.result.message}");
                        }
                    }
                }

                execConn.Close();
            }
        }
    }
}
