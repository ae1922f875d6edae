/*
 * Sends invoice XML files to a remote invoice service and tracks each one's processing state in
 * the PostgreSQL table nav_invoices. SzamlakKuldese drives sending. It first flags eligible
 * records with KuldendoSzamlakJelolese and stops early if KuldendoSzamlakSzama finds none. For
 * each flagged record not yet logged, it generates an XML file, posts it through ManageInvoice
 * and, on an OK result, inserts a row with status '0' through LogManageInvoice.
 * SzamlakAllapotanakLekerdezese later polls those '0' rows through QueryInvoiceStatus and writes
 * back final states with LogQueryInvoiceStatus. The tables used depend on pc.MainProgramName.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Npgsql;
using Soltetor.Utils;
using NpgsqlTypes;
using Soltetor.OnlineSzamla.Communication;
using Soltetor.Crypto;

namespace Soltetor.OnlineSzamla.Data
{
    /// <summary>
    /// Has no fields. Methods that touch the database each open and dispose their own
    /// NpgsqlConnection, so the two loops keep a reader open on one connection while the methods
    /// they call open further connections.
    /// </summary>
    public static class InvoiceManager
    {

        /// <summary>
        /// Reads the invoice file and wraps it as the single operation (index 1) of a request. The
        /// request is serialized to a file, post-processed, sent, and the reply is saved and
        /// deserialized. The request and response files share the request id, so each pair can be
        /// matched on disk.
        /// </summary>
        public static ManageInvoiceResponse ManageInvoice(PostgresConnection pc, string invoiceFileName, OperationType invoiceOperation)
        {
            // Owner data, service parameters, the exchange token and a new request id are all
            // built from pc on every call, so one call's token and request id are never reused by
            // the next.
            Tulajdonos tulajdonos = new Tulajdonos(pc);
            NavParameter navParameter = new NavParameter(pc);
            string exchangeToken = new ExchangeToken(pc).Token;
            string requestId = new RequestId(pc).Value;

            // File.ReadAllText drops a byte-order mark if present, and GetBytes adds none, so the
            // bytes sent and checksummed carry no BOM.
            string invoice = File.ReadAllText(invoiceFileName);
            byte[] invoiceBytes = System.Text.Encoding.UTF8.GetBytes(invoice);
            // This Base64 string only feeds the checksum. The invoice field set below is the raw
            // byte[], which XmlSerializer writes as Base64 text itself.
            string invoiceBase64 = System.Convert.ToBase64String(invoiceBytes);

            // The CRC is computed over the UTF-8 bytes of the Base64 text, not over the invoice
            // bytes, and its ToString() result goes into the user header.
            CRC32 crc = new CRC32();
            crc.AddData(System.Text.Encoding.UTF8.GetBytes(invoiceBase64));
            // One timestamp is shared by header and user header, so both carry the same instant
            // along with the same request id.
            DateTime timestamp = DateHelper.GetUTCTime();

            ManageInvoiceRequest manageInvoiceRequest = new ManageInvoiceRequest
            {
                header = new BasicHeaderType(requestId, timestamp),
                user = new UserHeaderType(requestId, timestamp, (crc.Crc32Value).ToString(), tulajdonos),
                software = new SoftwareType(),
                exchangeToken = exchangeToken,
                invoiceOperations = new InvoiceOperationListType()
                {                            
                    technicalAnnulment = false,   
                    invoiceOperation = new InvoiceOperationType[]
                    {
                        new InvoiceOperationType() { index = 1, operation = invoiceOperation , invoice = System.Text.Encoding.UTF8.GetBytes(invoice)}//base64
                    }
                }
            };

            // FileMode.Create overwrites an existing file of the same name, so a repeated request
            // id replaces the earlier request file.
            string xmlRequestFileName = string.Format("{0}/manage_inv_request_{1}.xml", Directories.XMLDirectory,  requestId);
            XmlSerializer Serializer = new XmlSerializer(typeof(ManageInvoiceRequest));
            using (FileStream fs = new FileStream(xmlRequestFileName, System.IO.FileMode.Create))
            {
                Serializer.Serialize(fs, manageInvoiceRequest);
            }
            // The request is sent from the file rather than from the object, so this in-place edit
            // must happen after Serialize and before Send.
            XMLModifier.ModifyXMLFile(xmlRequestFileName);

            // The endpoint is picked by the configured InvoiceEnvironment combined with the
            // ManageInvoice operation.
            RequestSender rs = new RequestSender(URLBuilder.GetURL(navParameter.InvoiceEnvironment, InvoiceOperation.ManageInvoice));
            string rsResponse = rs.Send(xmlRequestFileName);


            string xmlResponseFileName = string.Format("{0}/manage_inv_response_{1}.xml", Directories.XMLDirectory, requestId);
            // The raw reply is written before deserializing, so the text survives even when
            // Deserialize throws on it.
            File.WriteAllText(xmlResponseFileName, rsResponse);

            XmlSerializer deSerializer = new XmlSerializer(typeof(ManageInvoiceResponse));
            ManageInvoiceResponse manageInvoiceResponse = null;
            using (TextReader reader = new StringReader(rsResponse))
            {
                manageInvoiceResponse = deSerializer.Deserialize(reader) as ManageInvoiceResponse;
            }
            return manageInvoiceResponse;
        }


        /// <summary>
        /// Inserts one nav_invoices row per accepted send, with invoice_status '0' and the database
        /// server's now() as send time. The '0' status is what SzamlakAllapotanakLekerdezese
        /// selects on, so every row inserted here is polled later.
        /// </summary>
        public static void LogManageInvoice(PostgresConnection pc, int fejKod, ManageInvoiceResponse result, string invoiceFileName)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                string szoveg = @"insert into nav_invoices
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
                       :inv_response)";

                NpgsqlCommand cmd = new NpgsqlCommand(szoveg, conn);
                cmd.Parameters.AddWithValue("fej_kod", fejKod);
                cmd.Parameters.AddWithValue("transaction_id", result.transactionId);
                // inv_request stores the invoice file's content, read again here, not the request
                // envelope, so the file must still exist when this runs.
                cmd.Parameters.Add("inv_request", NpgsqlDbType.Bytea).Value = System.Text.Encoding.UTF8.GetBytes(File.ReadAllText(invoiceFileName));

                // inv_response holds the response object re-serialized by XmlSerializer, which can
                // differ in formatting from the raw reply text saved to disk in ManageInvoice.
                XmlSerializer responseSerializer = new XmlSerializer(typeof(ManageInvoiceResponse));

                string responseXMLText = string.Empty;
                using (StringWriter textWriter = new StringWriter())
                {
                    responseSerializer.Serialize(textWriter, result);
                    responseXMLText = textWriter.ToString();
                }

                cmd.Parameters.Add("inv_response", NpgsqlDbType.Bytea).Value = System.Text.Encoding.UTF8.GetBytes(responseXMLText);

                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Same build, write, modify, send, save and parse sequence as ManageInvoice. It uses no
        /// exchange token and no checksum; the UserHeaderType overload here takes no CRC argument.
        /// returnOriginalRequest asks for the original submission to be included in the reply.
        /// </summary>
        public static QueryInvoiceStatusResponse QueryInvoiceStatus(PostgresConnection pc, string queryTransactionId)
        {
            Tulajdonos tulajdonos = new Tulajdonos(pc);
            NavParameter navParameter = new NavParameter(pc);
            string requestId = new RequestId(pc).Value;

            DateTime timestamp = DateHelper.GetUTCTime();

            QueryInvoiceStatusRequest queryInvoiceStatusRequest = new QueryInvoiceStatusRequest
            {
                header = new BasicHeaderType(requestId, timestamp),
                user = new UserHeaderType(requestId, timestamp, tulajdonos),
                software = new SoftwareType(),
                transactionId = queryTransactionId,
                returnOriginalRequest = true
            };

            string xmlRequestFileName = string.Format("{0}/query_inv_status_request_{1}.xml", Directories.XMLDirectory, requestId);
            XmlSerializer Serializer = new XmlSerializer(typeof(QueryInvoiceStatusRequest));
            using (FileStream fs = new FileStream(xmlRequestFileName, System.IO.FileMode.Create))
            {
                Serializer.Serialize(fs, queryInvoiceStatusRequest);
            }
            XMLModifier.ModifyXMLFile(xmlRequestFileName);

            RequestSender rs = new RequestSender(URLBuilder.GetURL(navParameter.InvoiceEnvironment, InvoiceOperation.QueryInvoiceStatus));
            string rsResponse = rs.Send(xmlRequestFileName);

            string xmlResponseFileName = string.Format("{0}/query_inv_status_response_{1}.xml", Directories.XMLDirectory, requestId);
            File.WriteAllText(xmlResponseFileName, rsResponse);

            XmlSerializer deSerializer = new XmlSerializer(typeof(QueryInvoiceStatusResponse));
            QueryInvoiceStatusResponse queryInvoiceStatusResponse = null;
            using (TextReader reader = new StringReader(rsResponse))
            {
                queryInvoiceStatusResponse = deSerializer.Deserialize(reader) as QueryInvoiceStatusResponse;
            }
            return queryInvoiceStatusResponse;
        }

        /// <summary>
        /// Updates every nav_invoices row with the given transaction_id, storing the status, the
        /// server time and the re-serialized reply. Any status other than '0' removes the row from
        /// later polling.
        /// </summary>
        public static void LogQueryInvoiceStatus(PostgresConnection pc, string transactionId, QueryInvoiceStatusResponse result)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                string szoveg = @"update nav_invoices
                         set invoice_status = :invoice_status,
                             query_timestamp = now(),
                             inv_stat_response = :inv_stat_response
                       where transaction_id = :transaction_id";

                NpgsqlCommand cmd = new NpgsqlCommand(szoveg, conn);
                // Only the first processing result is read. An empty or null processingResults
                // makes this line throw before the update runs.
                cmd.Parameters.AddWithValue("invoice_status", result.processingResults[0].invoiceStatus.ToString());
                cmd.Parameters.AddWithValue("transaction_id", transactionId);

                XmlSerializer responseSerializer = new XmlSerializer(typeof(QueryInvoiceStatusResponse));

                string responseXMLText = string.Empty;
                using (StringWriter textWriter = new StringWriter())
                {
                    responseSerializer.Serialize(textWriter, result);
                    responseXMLText = textWriter.ToString();
                }
                cmd.Parameters.Add("inv_stat_response", NpgsqlDbType.Bytea).Value = System.Text.Encoding.UTF8.GetBytes(responseXMLText);

                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Sets nav_kuldendo to 1 on records that must be reported. For the three recognised
        /// program names it runs two statements in order; any other name opens and closes the
        /// connection without changing anything. Records already at 1 are left alone, and nothing
        /// here sets a flag back to 0.
        /// </summary>
        public static void KuldendoSzamlakJelolese(PostgresConnection pc)
        {
            NavParameter nav_parameter = new NavParameter(pc);
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();

                // Program names are compared exactly and case-sensitively.
                if (pc.MainProgramName == "KerRend")
                {
                    // The flagging statement below matches only nav_kuldendo = 0. In SQL, NULL = 0
                    // is not true, so without this reset, records with a NULL flag would never be
                    // flagged.
                    string resetSql = @"UPDATE raktar_mozgas_fej
                         SET nav_kuldendo = 0
                       WHERE nav_kuldendo is null";
                    NpgsqlCommand resetCmd = new NpgsqlCommand(resetSql, conn);
                    resetCmd.ExecuteNonQuery();

                    // abs() lets negative amounts count by magnitude: with a limit of 100000, a
                    // value of -150000 is flagged and 99999 is not. The country subquery yields
                    // NULL when there is no matching bizonylatszoveg_fej row, so the record is not
                    // flagged, and PostgreSQL raises an error if it finds more than one row.
                    string szoveg = @"UPDATE raktar_mozgas_fej
                         SET nav_kuldendo = 1
                       WHERE ((bizonylat_fajta = 5) OR (bizonylat_fajta = 16))
                         AND (abs(afa_arbevetel_vegosszeg_huf) >= :nav_afa_hatar)
                         AND (kelte >= :kezdo_datum)
                         AND (nav_kuldendo = 0)
                         AND ((SELECT partner_orszag FROM bizonylatszoveg_fej WHERE (raktar_mozgas_fej.kod = bizonylatszoveg_fej.fej_kod)) = 'Magyarország')";
                    NpgsqlCommand cmd = new NpgsqlCommand(szoveg, conn);
                    cmd.Parameters.AddWithValue("nav_afa_hatar", nav_parameter.AfaHatar);
                    cmd.Parameters.AddWithValue("kezdo_datum", nav_parameter.KezdoDatum);
                    cmd.ExecuteNonQuery();
                }
                if (pc.MainProgramName == "Ber_Szamla")
                {
                    string resetSql = @"UPDATE szamla
                         SET nav_kuldendo = 0
                       WHERE nav_kuldendo is null";
                    NpgsqlCommand resetCmd = new NpgsqlCommand(resetSql, conn);
                    resetCmd.ExecuteNonQuery();

                    // Unlike the KerRend branch, this has no document-type or country condition;
                    // only the VAT amount and the date decide.
                    string szoveg = @"UPDATE szamla
                         SET nav_kuldendo = 1
                       WHERE (abs(szamla_afa) >= :nav_afa_hatar)
                         AND (szamla_datum >= :kezdo_datum)
                         AND (nav_kuldendo = 0)";
                    NpgsqlCommand cmd = new NpgsqlCommand(szoveg, conn);
                    cmd.Parameters.AddWithValue("nav_afa_hatar", nav_parameter.AfaHatar);
                    cmd.Parameters.AddWithValue("kezdo_datum", nav_parameter.KezdoDatum);
                    cmd.ExecuteNonQuery();
                }
                if (pc.MainProgramName == "TH_Szamla")
                {
                    string resetSql = @"UPDATE szamla
                         SET nav_kuldendo = 0
                       WHERE nav_kuldendo is null";
                    NpgsqlCommand resetCmd = new NpgsqlCommand(resetSql, conn);
                    resetCmd.ExecuteNonQuery();


                    // This is the same statement as the Ber_Szamla branch.
                    string szoveg = @"UPDATE szamla
                         SET nav_kuldendo = 1
                       WHERE (abs(szamla_afa) >= :nav_afa_hatar)
                         AND (szamla_datum >= :kezdo_datum)
                         AND (nav_kuldendo = 0)";
                    NpgsqlCommand cmd = new NpgsqlCommand(szoveg, conn);
                    cmd.Parameters.AddWithValue("nav_afa_hatar", nav_parameter.AfaHatar);
                    cmd.Parameters.AddWithValue("kezdo_datum", nav_parameter.KezdoDatum);
                    cmd.ExecuteNonQuery();
                }

                conn.Close();
            }
        }


        /// <summary>
        /// Counts flagged records that have no nav_invoices row with deleted_trans = 0. The LEFT
        /// JOIN followed by the fej_kod IS NULL test keeps only unmatched records. A logged row
        /// with a nonzero deleted_trans therefore does not count, and the record is counted again.
        /// </summary>
        public static int KuldendoSzamlakSzama(PostgresConnection pc)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();

                NpgsqlCommand cmd;

                if (pc.MainProgramName == "TH_Szamla")
                {
                    string szoveg = @"SELECT count(*)
                        FROM szamla
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = szamla.kod) AND (nav_invoices.deleted_trans = 0) 
                       WHERE (nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)";
                    cmd = new NpgsqlCommand(szoveg, conn);
                }
                else
                {
                    // Any name other than TH_Szamla or Ber_Szamla falls through to
                    // raktar_mozgas_fej, not only KerRend.
                    if (pc.MainProgramName == "Ber_Szamla")
                    {
                        string szoveg = @"SELECT count(*)
                        FROM szamla
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = szamla.kod) AND (nav_invoices.deleted_trans = 0) 
                       WHERE (nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)";
                        cmd = new NpgsqlCommand(szoveg, conn);
                    }
                    else
                    {
                        string szoveg = @"SELECT count(*)
                        FROM raktar_mozgas_fej
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = raktar_mozgas_fej.kod) AND (nav_invoices.deleted_trans = 0) 
                       WHERE (nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)";
                        cmd = new NpgsqlCommand(szoveg, conn);
                    }
                }

                // count(*) comes back as a 64-bit value, so it is turned into text and parsed into
                // int.
                int retval = int.Parse(cmd.ExecuteScalar().ToString());

                conn.Close();
                return retval;
            }
        }

        /// <summary>
        /// Returns how many rows with deleted_trans = 0 and status DONE exist for the record.
        /// SzamlakKuldese treats any count above 0 as "the reversed record has been accepted".
        /// </summary>
        public static int NavFeldolgozasAllapot(PostgresConnection pc, int fej_kod)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();

                string szoveg = @"SELECT COUNT(*)
                        FROM nav_invoices
                       WHERE (fej_kod = :fej_kod)
                        AND (deleted_trans = 0)
                        AND (invoice_status = 'DONE')";
                NpgsqlCommand cmd = new NpgsqlCommand(szoveg, conn);
                cmd.Parameters.AddWithValue("fej_kod", fej_kod);

                int retval = int.Parse(cmd.ExecuteScalar().ToString());

                conn.Close();
                return retval;
            }
        }

        /// <summary>
        /// Call order matters. Flagging must come before counting, and counting decides the early
        /// return. The select below repeats the count's anti-join, so it walks the same unsent set,
        /// ordered by record code.
        /// </summary>
        public static void SzamlakKuldese(PostgresConnection pc, Tulajdonos tulajdonos, Action<string> LogInfo)
        {
            InvoiceManager.KuldendoSzamlakJelolese(pc);
            if (InvoiceManager.KuldendoSzamlakSzama(pc) == 0)
            {
                LogInfo("Nincs küldendő számla...");
                return;
            }

            NavParameter nav_parameter = new NavParameter(pc);
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();

                string szoveg;

                if (pc.MainProgramName == "TH_Szamla")
                {
                    // For szamla rows, the reversed record's code is found by matching
                    // rmf.szamla_sztornobizonylat to another invoice's number, but only when
                    // rmf.szamla_sztornozo is true. Otherwise coalesce yields 0. If more than one
                    // invoice matches, the subquery raises an error.
                    szoveg = @"select rmf.kod,
                         coalesce((SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)),0) as sztornozott_bizonylat_kod
                        FROM szamla rmf
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = rmf.kod) AND (nav_invoices.deleted_trans = 0)
                       WHERE (rmf.nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)
                        order by rmf.kod";
                }
                else
                if (pc.MainProgramName == "Ber_Szamla")
                {
                    szoveg = @"SELECT rmf.kod,
                          coalesce((SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)),0) as sztornozott_bizonylat_kod
                        FROM szamla rmf
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = rmf.kod) AND (nav_invoices.deleted_trans = 0)
                       WHERE (rmf.nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)
                        order by rmf.kod";
                }
                else
                {
                    // raktar_mozgas_fej stores the reversed record's code directly in a column, so
                    // no lookup is needed.
                    szoveg = @"select rmf.kod, rmf.sztornozott_bizonylat_kod
                        FROM raktar_mozgas_fej rmf
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = rmf.kod) AND (nav_invoices.deleted_trans = 0)
                       WHERE (rmf.nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)
                        order by rmf.kod";
                }

                NpgsqlCommand cmd = new NpgsqlCommand(szoveg, conn);
                using (NpgsqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        Int32 fejKod = Int32.Parse(dr["KOD"].ToString());
                        // A value of 0 means the record reverses nothing.
                        Int32 sztornoKod = Int32.Parse(dr["sztornozott_bizonylat_kod"].ToString());

                        int nav_feldolgozasi_allapot = NavFeldolgozasAllapot(pc, sztornoKod);
                        // A record is sent when it reverses nothing, or when the record it
                        // reverses has a DONE log row. For example, if record 120 reverses 100 and
                        // 100 only has a '0' row, 120 is skipped. It stays flagged and unlogged,
                        // so a later run picks it up again. Both operands of | and & are
                        // evaluated, which changes nothing here.
                        if ((sztornoKod == 0) | (sztornoKod > 0 & nav_feldolgozasi_allapot > 0))
                        {
                            // The file is named by record code, so resending the same record
                            // overwrites its earlier XML file.
                            string filename = string.Format("{0}/invoice_rmf_{1}.xml", Directories.XMLDirectory, fejKod);

                            OperationType invoiceOperation;
                            // Generates the invoice XML into filename and returns, through the out
                            // parameter, the operation type to report.
                            FendalorData.SzamlaXMLGeneralasa(pc, tulajdonos, filename, fejKod, LogInfo, out invoiceOperation);

                            ManageInvoiceResponse result = InvoiceManager.ManageInvoice(pc, filename, invoiceOperation);
                            // Only OK results get a nav_invoices row. On failure, nothing is
                            // inserted, so the record remains in the unsent set and is retried on
                            // the next call. The error is written to three logs.
                            if (result.result.funcCode == FunctionCodeType.OK)
                            {
                                InvoiceManager.LogManageInvoice(pc, fejKod, result, filename);
                            }
                            else
                            {
                                LogInfo(string.Format("Hiba történt: {0} {1}", result.result.errorCode, result.result.message));
                                Fendalor.FendalorHibaNaplozas(tulajdonos, string.Format("InvoiceManager:452: {0} {1}", result.result.errorCode, result.result.message));
                                Fendalor.HibaNaplozas(pc, string.Format("NAV küldés hiba történt: {0} {1}", result.result.errorCode, result.result.message));
                            }
                        }
                    }
                }
                conn.Close();
            }
        }


        /// <summary>
        /// Walks every nav_invoices row still at status '0' in transaction_id order and queries
        /// each transaction. Only the final states DONE and ABORTED are written back. Any other
        /// state leaves the row at '0', so it is queried again on the next call.
        /// </summary>
        public static void SzamlakAllapotanakLekerdezese(PostgresConnection pc, Tulajdonos tulajdonos, Action<string> LogInfo)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                string szoveg = @"select transaction_id
                        from nav_invoices
                       where invoice_status = '0'
                        order by transaction_id";
                NpgsqlCommand cmd = new NpgsqlCommand(szoveg, conn);
                using (NpgsqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string transactionId = dr["TRANSACTION_ID"].ToString();
                        // LogInfo reports progress before the remote call, so a failure inside
                        // QueryInvoiceStatus appears right after the transaction it concerns.
                        LogInfo(string.Format("{0} tranzakció lekérdezése a NAV-tól", dr["TRANSACTION_ID"].ToString()));
                        QueryInvoiceStatusResponse result = InvoiceManager.QueryInvoiceStatus(pc, transactionId);

                        if (result.result.funcCode == FunctionCodeType.OK)
                        {
                            // As in LogQueryInvoiceStatus, only the first processing result
                            // decides the status. The comparison below uses the enum's ToString()
                            // names exactly.
                            string invoiceStatus = result.processingResults[0].invoiceStatus.ToString();

                            if (invoiceStatus == "DONE" || invoiceStatus == "ABORTED")
                            {
                                InvoiceManager.LogQueryInvoiceStatus(pc, transactionId, result);
                            }
                        }
                        else
                        {
                            // A failed query does not touch the row, so it keeps status '0' and is
                            // retried on the next call.
                            LogInfo(string.Format("Hiba történt: {0} {1}", result.result.errorCode, result.result.message));
                            Fendalor.FendalorHibaNaplozas(tulajdonos, string.Format("InvoiceManager:500: {0} {1}", result.result.errorCode, result.result.message));
                            Fendalor.HibaNaplozas(pc, string.Format("NAV küldés hiba történt: {0} {1}", result.result.errorCode, result.result.message));
                        }
                    }
                }
                conn.Close();
            }
        }
    }
}
