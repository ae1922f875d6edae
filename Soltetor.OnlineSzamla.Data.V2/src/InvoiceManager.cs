/*
 * Sends invoices flagged for sending to the NAV online invoice service and later polls the service
 * for their processing status, keeping a per-invoice record in the nav_invoices table.
 * SzamlakKuldese selects flagged invoices that have no live nav_invoices row, builds each
 * invoice's XML file, and submits it through ManageInvoice. A successful submission is inserted by
 * LogManageInvoice with invoice_status '0'. SzamlakAllapotanakLekerdezese later picks up exactly
 * those '0' rows, queries each transaction through QueryInvoiceStatus, and overwrites the status
 * once it is final, so sending must run before status querying has anything to do. Every request
 * and response XML is also written to Directories.XMLDirectory, named by its request ID.
 */
using Soltetor.OnlineSzamla.Communication.Base;
using Soltetor.OnlineSzamla.Communication.V2;
using Soltetor.OnlineSzamla.Data.Base;
using Soltetor.Utils;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Soltetor.OnlineSzamla.Data.V2
{
    /// <summary>
    /// Holds one database connection description plus the owner and NAV settings loaded from it,
    /// and reuses them for every send and status query.
    /// </summary>
    public class InvoiceManager
    {
        /// <summary>
        /// Source of connection strings; each database operation opens its own short-lived
        /// connection from it.
        /// </summary>
        PostgresConnection pc;
        /// <summary>
        /// Progress and error message callback supplied by the caller; the status-query loop
        /// invokes it with ?., so there it may be null.
        /// </summary>
        Action<string> LogInfo;

        /// <summary>
        /// Owner data loaded once at construction and passed into every request header and into
        /// Fendalor error logging.
        /// </summary>
        Tulajdonos tulajdonos;
        /// <summary>
        /// Supplies InvoiceEnvironment, which URLBuilder uses to pick the target endpoint for both
        /// operations.
        /// </summary>
        NavParameter navParameter;

        /// <summary>
        /// Both helper objects are built from the same connection, so they load their data from the
        /// database at construction time.
        /// </summary>
        public InvoiceManager(PostgresConnection pc, Action<string> logInfo)
        {
            this.pc = pc;
            LogInfo = logInfo;

            tulajdonos = new Tulajdonos(pc);
            navParameter = new NavParameter(pc);
        }

        /// <summary>
        /// Wraps one invoice file in a ManageInvoiceRequest, writes it to disk, sends the written
        /// file, and returns the deserialized reply; a new exchange token and request ID are
        /// fetched for every call.
        /// </summary>
        private ManageInvoiceResponse ManageInvoice(string invoiceFileName, ManageInvoiceOperationType invoiceOperation)
        {
            // Tokenkérés
            string token = new ExchangeToken(pc).Token;

            //Req ID kérése
            string requestId = new RequestId(pc).Value;
            // The whole invoice file is read as text and then turned back into UTF-8 bytes, so the
            // bytes sent are a UTF-8 re-encoding of the file content.
            string invoiceData = File.ReadAllText(invoiceFileName);
            byte[] data = UTF8Encoding.UTF8.GetBytes(invoiceData);
            // This Base64 form goes only into the user header; the operation below carries the raw
            // byte array, which XmlSerializer writes as base64Binary.
            string base64String = Convert.ToBase64String(data);

            // The same UTC timestamp is shared by the basic header and the user header so both
            // describe one moment.
            DateTime utcTime = DateHelper.GetUTCTime();

            // Only a single operation is ever sent, with compressedContent false, so invoiceData
            // must hold uncompressed bytes.
            var request = new ManageInvoiceRequest()
            {
                header = new BasicHeaderType(requestId, utcTime),

                user = new UserHeaderType(
                    requestId, utcTime, tulajdonos, invoiceOperation, base64String),

                software = new SoftwareType(pc),

                exchangeToken = token,

                invoiceOperations = new InvoiceOperationListType()
                {
                    compressedContent = false,

                    invoiceOperation = new InvoiceOperationType[]
                    {
                        new InvoiceOperationType()
                        {
                            // Index 1 is the position of the only operation in the list.
                            index = 1,
                            invoiceOperation = invoiceOperation,
                            invoiceData = UTF8Encoding.UTF8.GetBytes(invoiceData)
                        }
                    },
                }
            };

            // Serialize XML
            string requestFileName = $"{Directories.XMLDirectory}/manage_inv_request_{requestId}.xml";

            // The request ID in the file name keeps files from separate calls apart;
            // FileMode.Create overwrites a file with the same name.
            var xs = new XmlSerializer(typeof(ManageInvoiceRequest));
            using (var fs = new FileStream(requestFileName, FileMode.Create))
            {
                // The file must be complete and closed before XMLModifier edits it, which the
                // using block guarantees.
                xs.Serialize(fs, request);
            }

            // Modify the XML
            XMLModifier.ModifyXMLFile(requestFileName);

            // Send request
            RequestSender sender = new RequestSender(URLBuilder.GetURL(navParameter.InvoiceEnvironment, InvoiceOperation.ManageInvoice));
            // The sender reads the modified file, so the modification step must come before this
            // call.
            string response = sender.Send(requestFileName);

            // write response XML into file
            string responseFileName = $"{Directories.XMLDirectory}/manage_inv_response_{requestId}.xml";
            // The raw reply is saved before deserialization, so it stays on disk even if parsing
            // throws.
            File.WriteAllText(responseFileName, response);

            //Deserialize
            XmlSerializer responseSerializer = new XmlSerializer(typeof(ManageInvoiceResponse));

            // Deserialize throws on malformed XML; if the root is some other type, the as cast
            // yields null, and callers dereference the result directly.
            ManageInvoiceResponse deserializedResponse = null;
            using (StringReader sr = new StringReader(response))
            {
                deserializedResponse = responseSerializer.Deserialize(sr) as ManageInvoiceResponse;
            }

            // Returned even when funcCode is not OK; the caller decides what a failure means.
            return deserializedResponse;
        }

        /// <summary>
        /// Records a successful submission so the invoice is not selected again and can later be
        /// polled for its status.
        /// </summary>
        private void LogManageInvoice(int fejKod, ManageInvoiceResponse result, string invoiceFileName)
        {
            // Opens a separate connection because the caller's connection is still busy with an
            // open data reader.
            using (NpgsqlConnection con = new NpgsqlConnection(pc.GetConnectionString()))
            {
                con.Open();

                // The status literal '0' is the marker that SzamlakAllapotanakLekerdezese selects
                // on; changing it breaks polling.
                NpgsqlCommand cmd = new NpgsqlCommand(
                   @"insert into nav_invoices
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
                       :inv_response)", con);

                cmd.Parameters.AddWithValue("fej_kod", fejKod);
                cmd.Parameters.AddWithValue("transaction_id", result.transactionId);
                // Stores the invoice file as read again from disk, not the request envelope, so
                // the file must still exist when this runs.
                cmd.Parameters.AddWithValue("inv_request", NpgsqlDbType.Bytea, UTF8Encoding.UTF8.GetBytes(File.ReadAllText(invoiceFileName)));

                XmlSerializer xs = new XmlSerializer(typeof(ManageInvoiceResponse));
                string xmlResponse = string.Empty;

                using (StringWriter sw = new StringWriter())
                {
                    // Stores a re-serialization of the parsed response object rather than the raw
                    // text returned by the server.
                    xs.Serialize(sw, result);
                    xmlResponse = sw.ToString();
                }

                cmd.Parameters.AddWithValue("inv_response", NpgsqlDbType.Bytea, UTF8Encoding.UTF8.GetBytes(xmlResponse));
                cmd.ExecuteNonQuery();

                con.Close();
            }
        }

        /// <summary>
        /// Runs one sending pass: flags invoices, exits early if none are countable, then submits
        /// each eligible one in ascending kod order.
        /// </summary>
        public void SzamlakKuldese()
        {
            // Flagging must run before counting and selection, since both depend on the
            // nav_kuldendo values it sets.
            SzamlaMuveletek.KuldendoSzamlakJelolese(pc);
            var szama = SzamlaMuveletek.KuldendoSzamlakSzama(pc);

            // With a zero count no connection is opened and no query runs.
            if (szama == 0) LogInfo("Nincs küldendő számla...");
            else
            {
                using (NpgsqlConnection con = new NpgsqlConnection(pc.GetConnectionString()))
                {
                    con.Open();

                    string sql = string.Empty;
                    // The two named programs share one identical query on szamla, and any other
                    // program name reads raktar_mozgas_fej. In the szamla queries, the voided
                    // document's kod is looked up by matching document number when the row is a
                    // reversal, and coalesce turns no match into 0.
                    if (pc.MainProgramName == "TH_Szamla")
                    {
                        sql = @"select rmf.kod,
                         coalesce((SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)),0) as sztornozott_bizonylat_kod
                        FROM szamla rmf
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = rmf.kod) AND (nav_invoices.deleted_trans = 0)
                       WHERE (rmf.nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)
                        order by rmf.kod";
                    }
                    else if (pc.MainProgramName == "Ber_Szamla")
                    {
                        sql = @"SELECT rmf.kod,
                          coalesce((SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)),0) as sztornozott_bizonylat_kod
                        FROM szamla rmf
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = rmf.kod) AND (nav_invoices.deleted_trans = 0)
                       WHERE (rmf.nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)
                        order by rmf.kod";
                    }
                    else
                    {

                        // For raktar_mozgas_fej the reversal link is a stored column instead. In
                        // every variant, the LEFT JOIN with fej_kod is null keeps only flagged
                        // rows that have no nav_invoices row with deleted_trans 0.
                        sql = @"select rmf.kod, rmf.sztornozott_bizonylat_kod
                        FROM raktar_mozgas_fej rmf
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = rmf.kod) AND (nav_invoices.deleted_trans = 0)
                       WHERE (rmf.nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)
                        order by rmf.kod";
                    }

                    NpgsqlCommand cmd = new NpgsqlCommand(sql, con);

                    using (NpgsqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Both columns are read through ToString and int.Parse, so a null
                            // value would throw.
                            int fejKod = int.Parse(dr["KOD"].ToString());
                            int sztornozottBizonylatKod = int.Parse(dr["sztornozott_bizonylat_kod"].ToString());
                            int sztornozottBizonylatNAVFolyamatban = SzamlaMuveletek.NavFeldolgozasAllapot(pc, sztornozottBizonylatKod);
                            int sztornozottBizonylatNAVNemKuldendo = SzamlaMuveletek.NavKuldendoLekerdezes(pc, sztornozottBizonylatKod);

                            // A row is sent when it is not a reversal (kod 0), or when
                            // NavKuldendoLekerdezes returns 0 for the voided document, or when it
                            // returns 1 and NavFeldolgozasAllapot is above 0. For example, a
                            // reversal whose voided document returns 1 and 0 is skipped; it stays
                            // unlogged and is reconsidered on the next pass.
                            if (sztornozottBizonylatKod == 0 || (sztornozottBizonylatKod > 0 && (sztornozottBizonylatNAVNemKuldendo == 0 || (sztornozottBizonylatNAVNemKuldendo == 1 && sztornozottBizonylatNAVFolyamatban > 0))))
                            {
                                // The file name depends only on fejKod, so each pass overwrites
                                // the previous file for the same invoice.
                                string invoiceFileName = $"{Directories.XMLDirectory}/invoice_rmf_{fejKod}.xml";

                                ManageInvoiceOperationType invoiceOperation;
                                // The generator writes the XML file and also decides the operation
                                // type that ManageInvoice must send with it.
                                FendalorData.SzamlaXMLGeneralasa(pc, tulajdonos, invoiceFileName, fejKod, LogInfo, out invoiceOperation);

                                ManageInvoiceResponse result = ManageInvoice(invoiceFileName, invoiceOperation);
                                // Only an OK reply creates a nav_invoices row; on failure the
                                // invoice remains selectable and is retried on a later pass. An
                                // exception from sending is not caught, so it ends the whole pass.
                                if (result.result.funcCode == FunctionCodeType.OK)
                                    LogManageInvoice(fejKod, result, invoiceFileName);
                                else
                                {
                                    // The failure is reported three ways: through the callback, to
                                    // Fendalor with the owner, and into the database error log
                                    // through the connection.
                                    LogInfo($"Hiba történt: {result.result.errorCode} {result.result.message}");
                                    Fendalor.FendalorHibaNaplozas(tulajdonos, $"InvoiceManager:452: {result.result.errorCode} {result.result.message}");
                                    Fendalor.HibaNaplozas(pc, $"NAV küldés hiba történt: {result.result.errorCode} {result.result.message}");
                                }
                            }
                        }
                    }

                    con.Close();
                }
            }
        }

        /// <summary>
        /// Follows the same write, modify, send, save and deserialize sequence as ManageInvoice,
        /// without an exchange token, and asks for the original request to be returned.
        /// </summary>
        private QueryTransactionStatusResponse QueryInvoiceStatus(string queryTransactionId)
        {
            //Req ID kérése
            string requestId = new RequestId(pc).Value;
            DateTime utcTime = DateHelper.GetUTCTime();

            var request = new QueryTransactionStatusRequest()
            {
                header = new BasicHeaderType(requestId, utcTime),

                user = new UserHeaderType(
                   requestId, utcTime, tulajdonos),
                software = new SoftwareType(pc),
                transactionId = queryTransactionId,
                returnOriginalRequest = true
            };

            // Serialize XML
            string requestFileName = $"{Directories.XMLDirectory}/query_transaction_status_request_{requestId}.xml";

            var xs = new XmlSerializer(typeof(QueryTransactionStatusRequest));
            using (var fs = new FileStream(requestFileName, FileMode.Create))
            {
                xs.Serialize(fs, request);
            }

            // Modify the XML
            XMLModifier.ModifyXMLFile(requestFileName);

            // Send request
            RequestSender sender = new RequestSender(URLBuilder.GetURL(navParameter.InvoiceEnvironment, InvoiceOperation.QueryTransactionStatus));
            string response = sender.Send(requestFileName);

            // write response XML into file
            string responseFileName = $"{Directories.XMLDirectory}/query_transaction_status_response_{requestId}.xml";
            File.WriteAllText(responseFileName, response);

            //Deserialize
            XmlSerializer responseSerializer = new XmlSerializer(typeof(QueryTransactionStatusResponse));

            QueryTransactionStatusResponse deserializedResponse = null;
            using (StringReader sr = new StringReader(response))
            {
                deserializedResponse = responseSerializer.Deserialize(sr) as QueryTransactionStatusResponse;
            }

            return deserializedResponse;
        }

        /// <summary>
        /// Takes its connection as a parameter instead of the field. It updates every nav_invoices
        /// row with this transaction ID, using the status of the first processing result only.
        /// </summary>
        private void LogQueryInvoiceStatus(PostgresConnection pc, string transactionId, QueryTransactionStatusResponse result)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(pc.GetConnectionString()))
            {
                con.Open();

                NpgsqlCommand cmd = new NpgsqlCommand(
                    @"update nav_invoices
                         set invoice_status = :invoice_status,
                             query_timestamp = now(),
                             inv_stat_response = :inv_stat_response
                       where transaction_id = :transaction_id", con);

                // Throws if processingResults or its first element is missing.
                cmd.Parameters.AddWithValue("invoice_status", result.processingResults.processingResult[0].invoiceStatus.ToString());
                cmd.Parameters.AddWithValue("transaction_id", transactionId);

                XmlSerializer xs = new XmlSerializer(typeof(QueryTransactionStatusResponse));
                string xmlResponse = string.Empty;

                using (StringWriter sw = new StringWriter())
                {
                    xs.Serialize(sw, result);
                    xmlResponse = sw.ToString();
                }

                // As in LogManageInvoice, the stored response is the re-serialized object rather
                // than the raw reply.
                cmd.Parameters.AddWithValue("inv_stat_response", NpgsqlDbType.Bytea, UTF8Encoding.UTF8.GetBytes(xmlResponse));
                cmd.ExecuteNonQuery();

                con.Close();
            }
        }

        /// <summary>
        /// Polls each transaction still marked '0', in transaction_id order; only a final status
        /// removes a row from later polls.
        /// </summary>
        public void SzamlakAllapotanakLekerdezese()
        {
            using (NpgsqlConnection con = new NpgsqlConnection(pc.GetConnectionString()))
            {
                con.Open();

                string sql =
                    @"select transaction_id
                        from nav_invoices
                       where invoice_status = '0'
                       order by transaction_id";

                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, con))
                {
                    using (NpgsqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            string transactionId = dr["TRANSACTION_ID"].ToString();
                            // The second query and the database logging open their own
                            // connections, so this reader stays open on con for the whole loop.
                            LogInfo?.Invoke($"{dr["TRANSACTION_ID"].ToString()} tranzakció lekérdezése a NAV-tól");

                            QueryTransactionStatusResponse result = QueryInvoiceStatus(transactionId);

                            if (result.result.funcCode == FunctionCodeType.OK)
                            {
                                var status = result.processingResults.processingResult[0].invoiceStatus.ToString();

                                // Any other status leaves the row at '0', so the transaction is
                                // queried again on the next call.
                                if (status == "DONE" || status == "ABORTED")
                                {
                                    LogQueryInvoiceStatus(pc, transactionId, result);
                                }
                            }
                            else
                            {
                                // A failed query changes nothing in nav_invoices, so the same
                                // transaction is tried again on the next call.
                                LogInfo?.Invoke($"Hiba történt: {result.result.errorCode} {result.result.message}");
                                Fendalor.FendalorHibaNaplozas(tulajdonos, $"InvoiceManager:500: {result.result.errorCode} {result.result.message}");
                                Fendalor.HibaNaplozas(pc, $"NAV küldés hiba történt: {result.result.errorCode} {result.result.message}");
                            }
                        }
                    }
                }

                con.Close();
            }
        }
    }
}
