/*
 * Downloads inbound invoices from the online invoice service for one issue day at a time and
 * stores them in PostgreSQL as a header table and a line table. QueryInvoices drives the work. It
 * reads the day to process from the tulajdonos table and pages through QueryInvoiceDigest results
 * for that day. It skips invoices already seen in this run or already stored, fetches each
 * remaining invoice with QueryInvoiceData, and passes its bodies to SaveInvoiceData. Every
 * request, every response and each decoded invoice document is also written as a file under the
 * XML directory. When the digest holds no invoices, or after its last page, the stored day moves
 * forward by one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Npgsql;
using NpgsqlTypes;
using Soltetor.OnlineSzamla.Communication.V3;
using Soltetor.Filenames;
using Soltetor.Utils;
using BasicHeaderType = Soltetor.OnlineSzamla.Data.V3.BasicHeaderType;
using Tulajdonos = Soltetor.OnlineSzamla.Data.Base.Tulajdonos;
using NavParameter = Soltetor.OnlineSzamla.Data.Base.NavParameter;
using RequestId = Soltetor.OnlineSzamla.Data.Base.RequestId;
using RequestSender = Soltetor.OnlineSzamla.Communication.Base.RequestSender;
using InvoiceDirectionType = Soltetor.OnlineSzamla.Data.V3.InvoiceDirectionType;
using InvoiceIssueDateType = Soltetor.OnlineSzamla.Data.V3.InvoiceIssueDateType;
using InvoiceQueryParamsType = Soltetor.OnlineSzamla.Data.V3.InvoiceQueryParamsType;
using MandatoryQueryParamsType = Soltetor.OnlineSzamla.Data.V3.MandatoryQueryParamsType;
using UserHeaderType = Soltetor.OnlineSzamla.Data.V3.UserHeaderType;
using SoftwareType = Soltetor.OnlineSzamla.Data.V3.SoftwareType;

namespace Soltetor.OnlineSzamla.Data.V3
{
    /// <summary>
    /// Groups the invoice bodies taken from one invoice document under the number and issue date
    /// read from that document's top level.
    /// </summary>
    public class InvoiceWrapper
    {
        public string InvoiceNumber { get; set; }
        public DateTime InvoiceIssueDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add to it without a null check. QueryInvoiceData
        /// adds one entry per invoice or batch item it finds.
        /// </summary>
        public List<InvoiceType> Invoices { get; set; } = new List<InvoiceType>();
    }

    public class QueryInvoiceManager
    {
        /// <summary>
        /// The only dependency. It supplies the connection string for every database method here,
        /// and it is passed into the helper objects that read owner, parameter, request id and
        /// software data.
        /// </summary>
        private readonly PostgresConnection pc;

        public QueryInvoiceManager(PostgresConnection pc)
        {
            this.pc = pc;
        }

        /// <summary>
        /// Asks for one page of the inbound digest. The date interval starts and ends on the same
        /// day, so the result only covers invoices of that single day. The page number is 1-based,
        /// as QueryInvoices starts it at 1.
        /// </summary>
        public QueryInvoiceDigestResponse QueryInvoiceDigest(int currentPage, DateTime utolso_szallitoi_szamla_datum)
        {
            var tulajdonos = new Tulajdonos(pc);
            var navParameter = new NavParameter(pc);
            // The file names take the current local time. Each digest call therefore gets its own
            // request and response files rather than overwriting earlier ones.
            var filenames = new QueryInvoiceDigestFilenames(Directories.XMLDirectory, DateTime.Now);

            // One request id and one UTC timestamp are created here and passed to both the header
            // and the user block, so the two parts of the request carry the same values.
            var actualRequestId = new RequestId(pc).Value;
            var requestDateTime = DateHelper.GetUTCTime();

            var queryInvoiceDigestRequest = new QueryInvoiceDigestRequest
            {
                header = new BasicHeaderType(actualRequestId, requestDateTime),
                user = new UserHeaderType(actualRequestId, requestDateTime, tulajdonos),
                software = new SoftwareType(pc),
                page = currentPage,
                invoiceDirection = InvoiceDirectionType.INBOUND,
                invoiceQueryParams = new InvoiceQueryParamsType
                {
                    mandatoryQueryParams = new MandatoryQueryParamsType
                    {
                        Item = new DateIntervalParamType
                        {
                            dateFrom = utolso_szallitoi_szamla_datum,
                            dateTo = utolso_szallitoi_szamla_datum,
                        }
                    }
                },
            };

            var serializer = new XmlSerializer(typeof(QueryInvoiceDigestRequest));
            // FileMode.Create overwrites any file already at this path.
            using (FileStream stream = new FileStream(filenames.RequestFullName, FileMode.Create))
            {
                serializer.Serialize(stream, queryInvoiceDigestRequest);
            }
            // The file is modified in place after serialization. The sender reads the request from
            // the file, not from the object, so it must run after this step to send the modified
            // XML.
            XMLModifier.ModifyXMLFile(filenames.RequestFullName);

            var requestSender = new RequestSender(URLBuilder.GetURL(navParameter.InvoiceEnvironment, InvoiceOperation.queryInvoiceDigest));
            var response = requestSender.Send(filenames.RequestFullName);
            // The raw response is saved before it is parsed, so it stays on disk even if
            // deserialization below throws.
            File.WriteAllText(filenames.ResponseFullName, response);

            var messageSerializer = new XmlSerializer(typeof(QueryInvoiceDigestResponse));
            using (var reader = new StringReader(response))
                return messageSerializer.Deserialize(reader) as QueryInvoiceDigestResponse;
        }

        /// <summary>
        /// Turns the decoded invoice XML text into an InvoiceData object. The "as" cast gives null
        /// if the root object is of another type.
        /// </summary>
        private InvoiceData DeserializeInvoiceData(string data)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(InvoiceData));

            using (StringReader stringreader = new StringReader(data))
            {
                return serializer.Deserialize(stringreader) as InvoiceData;
            }
        }

        /// <summary>
        /// Fetches the full data of one inbound invoice, identified by invoice number plus supplier
        /// tax number. It always returns a list holding exactly one wrapper.
        /// </summary>
        public List<InvoiceWrapper> QueryInvoiceData(string queryInvoiceNumber, string querySupplierTaxNumber)
        {
            var tulajdonos = new Tulajdonos(pc);
            var navParameter = new NavParameter(pc);
            // These names are built from the invoice number and tax number rather than a
            // timestamp. Querying the same invoice again overwrites its request, response and data
            // files.
            var filenames = new QueryInvoiceDataFilenames(Directories.XMLDirectory, queryInvoiceNumber, querySupplierTaxNumber);

            var actualRequestId = new RequestId(pc).Value;
            var requestDateTime = DateHelper.GetUTCTime();

            var queryInvoiceDataRequest = new QueryInvoiceDataRequest
            {
                header = new BasicHeaderType(actualRequestId, requestDateTime),
                user = new UserHeaderType(actualRequestId, requestDateTime, tulajdonos),
                software = new SoftwareType(pc),
                invoiceNumberQuery = new InvoiceNumberQueryType
                {
                    invoiceNumber = queryInvoiceNumber,
                    invoiceDirection = InvoiceDirectionType.INBOUND,
                    supplierTaxNumber = querySupplierTaxNumber,
                }
            };

            var serializer = new XmlSerializer(typeof(QueryInvoiceDataRequest));
            using (FileStream stream = new FileStream(filenames.RequestFullName, FileMode.Create))
            {
                serializer.Serialize(stream, queryInvoiceDataRequest);
            }
            XMLModifier.ModifyXMLFile(filenames.RequestFullName);

            var requestSender = new RequestSender(URLBuilder.GetURL(navParameter.InvoiceEnvironment, InvoiceOperation.queryInvoiceData));
            var response = requestSender.Send(filenames.RequestFullName);
            File.WriteAllText(filenames.ResponseFullName, response);

            var messageSerializer = new XmlSerializer(typeof(QueryInvoiceDataResponse));

            QueryInvoiceDataResponse queryInvoiceDataResponse;
            using (var reader = new StringReader(response))
                queryInvoiceDataResponse = messageSerializer.Deserialize(reader) as QueryInvoiceDataResponse;

            string queryInvoiceData;
            // The invoice payload comes back as bytes, either gzip-compressed or plain. Both
            // branches leave the decoded XML in the data file and in queryInvoiceData.
            if (queryInvoiceDataResponse.invoiceDataResult.compressedContentIndicator)
            {
                // The compressed bytes are written to disk first, because the decompression helper
                // works from a file in the XML directory to another file there.
                File.WriteAllBytes(filenames.GzipFullName, queryInvoiceDataResponse.invoiceDataResult.invoiceData);
                Gzip.DecompressFile(Directories.XMLDirectory, filenames.GzipFilename, filenames.InvoiceDataFilename);

                queryInvoiceData = File.ReadAllText(filenames.InvoiceDataFullName);
            }
            else
            {
                // Uncompressed content is decoded as UTF-8. It is then written out, so the data
                // file exists in either case.
                queryInvoiceData = Encoding.UTF8.GetString(queryInvoiceDataResponse.invoiceDataResult.invoiceData);
                File.WriteAllText(filenames.InvoiceDataFullName, queryInvoiceData);
            }

            var invoiceData = DeserializeInvoiceData(queryInvoiceData);

            var invoiceWrappers = new List<InvoiceWrapper>();
            // The number and issue date come from the invoice document itself, not from the values
            // passed in, and every body collected below is filed under them.
            var invoiceWrapper = new InvoiceWrapper
            {
                InvoiceNumber = invoiceData.invoiceNumber,
                InvoiceIssueDate = invoiceData.invoiceIssueDate
            };

            // Items of any type other than these two are skipped. A batch item gives its inner
            // invoice, so a batch document yields one body per batch entry.
            foreach (var item in invoiceData.invoiceMain.Items)
            {
                if (item is BatchInvoiceType batchInvoice)
                {
                    invoiceWrapper.Invoices.Add(batchInvoice.invoice);
                }
                else if (item is InvoiceType invoice)
                {
                    invoiceWrapper.Invoices.Add(invoice);
                }
            }

            invoiceWrappers.Add(invoiceWrapper);
            return invoiceWrappers;
        }

        /// <summary>
        /// Returns true when at least one header row already has this number and tax number.
        /// QueryInvoices uses it to avoid saving the same invoice twice across runs.
        /// </summary>
        private bool InvoiceExists(string bizonylatszam, string adoszam)
        {
            using (var conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(
                    @"select count(*)
                                 from nav_invoices_inbound_unfolded_fej
                                where bizonylatszam = :bizonylatszam
                                  and adoszam = :adoszam", conn))
                {
                    cmd.Parameters.AddWithValue("bizonylatszam", bizonylatszam);
                    cmd.Parameters.AddWithValue("adoszam", adoszam);
                    // count(*) is read back as a long, so it is unboxed as long before the
                    // comparison.
                    return (long)cmd.ExecuteScalar() > 0;
                }
            }
        }

        /// <summary>
        /// Inserts one header row taken from the first invoice body, then the lines of every body
        /// under that header's generated key. The caller must pass at least one invoice, otherwise
        /// indexing the first one fails. Inserts run on one connection in one transaction, so a
        /// failure part way through rolls back the header and the lines written so far.
        /// </summary>
        public void SaveInvoiceData(string invoiceNumber, DateTime invoiceIssueDate, List<InvoiceType> invoices)
        {
            // Holds the generated key of the header row. Every line row inserted later refers to
            // it as fej_kod.
            int kod;
            using (var conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                NpgsqlTransaction tran = conn.BeginTransaction();

                // Save invoice main data (header)
                var invoice = invoices[0];
                using (var cmd = new NpgsqlCommand(
                    @"insert into nav_invoices_inbound_unfolded_fej
                                     (bizonylatszam, telj_datum, fiz_hatarido, kelte, adoszam, partner_neve, partner_orszag, partner_iszam, partner_telepules, partner_cim, partner_bankszamla, fizetesmod, netto_vegosszeg, afa_vegosszeg, netto_vegosszeg_huf, afa_vegosszeg_huf, brutto_vegosszeg, brutto_vegosszeg_huf)
                                     values
                                     (@bizonylatszam, @telj_datum, @fiz_hatarido, @kelte, @adoszam, @partner_neve, @partner_orszag, @partner_iszam, @partner_telepules, @partner_cim, @partner_bankszamla, @fizetesmod, @netto_vegosszeg, @afa_vegosszeg, @netto_vegosszeg_huf, @afa_vegosszeg_huf, @brutto_vegosszeg, @brutto_vegosszeg_huf)
                                     returning kod", conn, tran))
                {
                    cmd.Parameters.AddWithValue("@bizonylatszam", invoiceNumber);
                    cmd.Parameters.AddWithValue("@telj_datum", (object)invoice.invoiceHead?.invoiceDetail?.invoiceDeliveryDate ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@fiz_hatarido", (object)invoice.invoiceHead?.invoiceDetail?.paymentDate ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@kelte", invoiceIssueDate);
                    // The tax number column gets only the taxpayerId part of the supplier tax
                    // number. It is NULL when the supplier info or the tax number is missing.
                    cmd.Parameters.AddWithValue("@adoszam", invoice.invoiceHead?.supplierInfo?.supplierTaxNumber == null ? DBNull.Value : (object)invoice.invoiceHead.supplierInfo.supplierTaxNumber.taxpayerId);
                    cmd.Parameters.AddWithValue("@partner_neve", invoice.invoiceHead?.supplierInfo == null ? DBNull.Value : (object)invoice.invoiceHead.supplierInfo.supplierName);

                    // Extract supplier address from AddressType.Item
                    object partnerOrszag = DBNull.Value;
                    // All four address fields stay NULL unless the address item is one of the two
                    // recognised address shapes.
                    object partnerIszam = DBNull.Value;
                    object partnerTelepules = DBNull.Value;
                    object partnerCim = DBNull.Value;

                    var supplierAddress = invoice.invoiceHead?.supplierInfo?.supplierAddress;
                    if (supplierAddress != null && supplierAddress.Item != null)
                    {
                        // For a simple address, the free-text detail becomes the street column.
                        if (supplierAddress.Item is SimpleAddressType simpleAddr)
                        {
                            partnerOrszag = (object)simpleAddr.countryCode ?? DBNull.Value;
                            partnerIszam = (object)simpleAddr.postalCode ?? DBNull.Value;
                            partnerTelepules = (object)simpleAddr.city ?? DBNull.Value;
                            partnerCim = (object)simpleAddr.additionalAddressDetail ?? DBNull.Value;
                        }
                        else if (supplierAddress.Item is DetailedAddressType detailedAddr)
                        {
                            partnerOrszag = (object)detailedAddr.countryCode ?? DBNull.Value;
                            partnerIszam = (object)detailedAddr.postalCode ?? DBNull.Value;
                            partnerTelepules = (object)detailedAddr.city ?? DBNull.Value;
                            // Joins the non-blank parts with single spaces. For example,
                            // streetName "Main", publicPlaceCategory "street" and number "5" give
                            // "Main street 5". If every part is blank, the result is an empty
                            // string, not NULL.
                            partnerCim = string.Join(" ",
                                new[] { detailedAddr.streetName, detailedAddr.publicPlaceCategory, detailedAddr.number,
                                        detailedAddr.building, detailedAddr.staircase, detailedAddr.floor,
                                        detailedAddr.door, detailedAddr.lotNumber }
                                .Where(s => !string.IsNullOrWhiteSpace(s))
                            );
                        }
                    }

                    cmd.Parameters.AddWithValue("@partner_orszag", partnerOrszag);
                    cmd.Parameters.AddWithValue("@partner_iszam", partnerIszam);
                    cmd.Parameters.AddWithValue("@partner_telepules", partnerTelepules);
                    cmd.Parameters.AddWithValue("@partner_cim", partnerCim);

                    var bankAccountNumber = invoice.invoiceHead?.supplierInfo?.supplierBankAccountNumber;
                    // An empty bank account string is stored as NULL, the same as a missing one.
                    cmd.Parameters.AddWithValue("@partner_bankszamla", !string.IsNullOrEmpty(bankAccountNumber) ? (object)bankAccountNumber : DBNull.Value);
                    cmd.Parameters.AddWithValue("@fizetesmod", (object)invoice.invoiceHead?.invoiceDetail?.paymentMethod.ToString() ?? DBNull.Value);

                    // Totals from the normal summary, or gross totals from the simplified summary
                    decimal netTotal = 0m;
                    // These stay 0 rather than NULL when no summary item matches. The header
                    // always gets numeric totals.
                    decimal taxTotal = 0m;
                    decimal netTotalHuf = 0m;
                    decimal taxTotalHuf = 0m;
                    decimal grossTotal = 0m;
                    decimal grossTotalHuf = 0m;

                    if (invoice.invoiceSummary?.Items != null)
                    {
                        // Only the first item that is either a normal or a simplified summary is
                        // used. The loop stops at that item, so later summary items are ignored.
                        foreach (var summaryItem in invoice.invoiceSummary.Items)
                        {
                            if (summaryItem is SummaryNormalType normal)
                            {
                                netTotal = normal.invoiceNetAmount;
                                taxTotal = normal.invoiceVatAmount;
                                netTotalHuf = normal.invoiceNetAmountHUF;
                                taxTotalHuf = normal.invoiceVatAmountHUF;
                                break;
                            }
                            else if (summaryItem is SummarySimplifiedType simplified)
                            {
                                // A simplified summary only gives gross amounts, so the net and
                                // VAT totals stay 0 in this case.
                                grossTotal = simplified.vatContentGrossAmount;
                                grossTotalHuf = simplified.vatContentGrossAmountHUF;
                                break;
                            }
                        }
                    }

                    cmd.Parameters.AddWithValue("@netto_vegosszeg", netTotal);
                    cmd.Parameters.AddWithValue("@afa_vegosszeg", taxTotal);
                    cmd.Parameters.AddWithValue("@netto_vegosszeg_huf", netTotalHuf);
                    cmd.Parameters.AddWithValue("@afa_vegosszeg_huf", taxTotalHuf);

                    // Brutto summary from summaryGrossData if available
                    if (invoice.invoiceSummary?.summaryGrossData != null)
                    {
                        // The gross total comes from the first available source, in this order:
                        // explicit gross data, then a non-zero simplified gross, then net plus
                        // VAT. For example, net 1000 and VAT 270 with no gross data give 1270. A
                        // simplified summary with gross 0 falls through to 0 + 0.
                        cmd.Parameters.AddWithValue("@brutto_vegosszeg", invoice.invoiceSummary.summaryGrossData.invoiceGrossAmount);
                        cmd.Parameters.AddWithValue("@brutto_vegosszeg_huf", invoice.invoiceSummary.summaryGrossData.invoiceGrossAmountHUF);
                    }
                    else if (grossTotal != 0)
                    {
                        cmd.Parameters.AddWithValue("@brutto_vegosszeg", grossTotal);
                        cmd.Parameters.AddWithValue("@brutto_vegosszeg_huf", grossTotalHuf);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@brutto_vegosszeg", netTotal + taxTotal);
                        cmd.Parameters.AddWithValue("@brutto_vegosszeg_huf", netTotalHuf + taxTotalHuf);
                    }

                    // The insert returns the generated key. It is read as int, and it must exist
                    // before any line is inserted.
                    kod = (int)cmd.ExecuteScalar();
                }

                // Save invoice lines
                foreach (var inv in invoices)
                {
                    // A body with no line list adds no rows. The lines of every body in the list
                    // go under the single header written above.
                    foreach (var line in inv.invoiceLines?.line ?? new LineType[0])
                    {
                        using (var cmd = new NpgsqlCommand(
                            @"insert into nav_invoices_inbound_unfolded
                                       (fej_kod, tetel_nev, mennyiseg, megjegyzes, netto_egysegar, originalinvoicenumber, mee, mee_nav, netto_osszeg, afa_osszeg, afa_szazalek, brutto_osszeg, szallitoi_kod, vonalkod)
                                       values
                                       (@fej_kod, @tetel_nev, @mennyiseg, @megjegyzes, @netto_egysegar, @originalinvoicenumber, @mee, @mee_nav, @netto_osszeg, @afa_osszeg, @afa_szazalek, @brutto_osszeg, @szallitoi_kod, @vonalkod)", conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@fej_kod", kod);
                            // A missing description is stored as an empty string, and the remark
                            // column is always empty.
                            cmd.Parameters.AddWithValue("@tetel_nev", line.lineDescription ?? string.Empty);
                            cmd.Parameters.AddWithValue("@mennyiseg", line.quantity);
                            cmd.Parameters.AddWithValue("@megjegyzes", string.Empty);
                            cmd.Parameters.AddWithValue("@netto_egysegar", line.unitPrice);
                            // The reference column gets an empty string, never NULL, when there is
                            // no reference or no original number.
                            cmd.Parameters.AddWithValue("@originalinvoicenumber", inv.invoiceReference != null && !string.IsNullOrEmpty(inv.invoiceReference.originalInvoiceNumber) ? inv.invoiceReference.originalInvoiceNumber : string.Empty);
                            cmd.Parameters.AddWithValue("@mee", (object)line.unitOfMeasureOwn ?? DBNull.Value);

                            // unitOfMeasure is an enum, stored by its label
                            cmd.Parameters.AddWithValue("@mee_nav", line.unitOfMeasure.ToString());

                            // Extract first product code from productCodes if available
                            string vonalkod = null;
                            if (line.productCodes != null && line.productCodes.Length > 0)
                            {
                                // Only the first product code is looked at. Its value is kept when
                                // it is a standard or an own code value. Any other kind leaves the
                                // barcode NULL, even if later codes exist.
                                var firstBarcode = line.productCodes[0];
                                if (firstBarcode.ItemElementName == ItemChoiceType1.productCodeValue)
                                {
                                    vonalkod = firstBarcode.Item;
                                }
                                else if (firstBarcode.ItemElementName == ItemChoiceType1.productCodeOwnValue)
                                {
                                    vonalkod = firstBarcode.Item;
                                }
                            }
                            cmd.Parameters.AddWithValue("@vonalkod", (object)vonalkod ?? DBNull.Value);

                            // Extract first szállítói kód (supplier code) from conventionalLineInfo if available
                            string szallitoiKod = null;
                            // The supplier code is the first entry of the conventional item
                            // numbers. It is NULL when that list is missing or empty.
                            if (line.conventionalLineInfo?.itemNumbers != null && line.conventionalLineInfo.itemNumbers.Length > 0)
                            {
                                szallitoiKod = line.conventionalLineInfo.itemNumbers[0];
                            }
                            cmd.Parameters.AddWithValue("@szallitoi_kod", (object)szallitoiKod ?? DBNull.Value);

                            // Extract totals if available, otherwise NULL
                            if (line.Item is LineAmountsNormalType normalAmounts)
                            {
                                // Only lines with normal amounts get monetary values. For any
                                // other amount type, all four amount columns are NULL.
                                decimal? lineNetAmount = normalAmounts.lineNetAmountData?.lineNetAmount;
                                decimal? lineVatAmount = normalAmounts.lineVatData?.lineVatAmount;
                                // These parameters are declared as Numeric. The same column type
                                // is then sent whether the value is a number or DBNull.
                                cmd.Parameters.Add("@netto_osszeg", NpgsqlDbType.Numeric).Value = lineNetAmount.HasValue ? (object)lineNetAmount.Value : DBNull.Value;
                                decimal vatPercent = 0;
                                decimal? vatPercentValue = null;
                                // The rate is kept only when the rate choice holds a decimal. Any
                                // other kind of rate leaves the percentage column NULL and gives
                                // no rate for the calculations below.
                                if (normalAmounts.lineVatRate?.Item is decimal vr)
                                {
                                    vatPercent = vr;
                                    vatPercentValue = vatPercent;
                                    cmd.Parameters.Add("@afa_szazalek", NpgsqlDbType.Numeric).Value = vatPercent;
                                }
                                else
                                {
                                    cmd.Parameters.Add("@afa_szazalek", NpgsqlDbType.Numeric).Value = DBNull.Value;
                                }
                                // A VAT amount given on the line is used as it is. Otherwise it is
                                // net times rate, rounded to 2 places: net 100.00 with rate 0.27
                                // gives 27.00. Without both values it is NULL.
                                if (lineVatAmount.HasValue)
                                    cmd.Parameters.Add("@afa_osszeg", NpgsqlDbType.Numeric).Value = lineVatAmount.Value;
                                else if (lineNetAmount.HasValue && vatPercentValue.HasValue)
                                    cmd.Parameters.Add("@afa_osszeg", NpgsqlDbType.Numeric).Value = Math.Round(lineNetAmount.Value * vatPercentValue.Value, 2);
                                else
                                    cmd.Parameters.Add("@afa_osszeg", NpgsqlDbType.Numeric).Value = DBNull.Value;

                                // Gross line amount: prefer NAV's lineGrossAmountNormal, else compute from net + VAT
                                if (normalAmounts.lineGrossAmountData?.lineGrossAmountNormal is decimal grossLine)
                                {
                                    // A gross amount given on the line is stored unchanged.
                                    cmd.Parameters.Add("@brutto_osszeg", NpgsqlDbType.Numeric).Value = grossLine;
                                }
                                else if (lineNetAmount.HasValue)
                                {
                                    // Uses the same VAT fallback as above, and 0 when neither a
                                    // VAT amount nor a rate exists. Net 100.00 and rate 0.27 give
                                    // 127.00. Net 100.00 with no VAT data gives 100.00 while the
                                    // VAT column stays NULL.
                                    decimal calculatedVat = lineVatAmount ?? (vatPercentValue.HasValue ? Math.Round(lineNetAmount.Value * vatPercentValue.Value, 2) : 0);
                                    cmd.Parameters.Add("@brutto_osszeg", NpgsqlDbType.Numeric).Value = Math.Round(lineNetAmount.Value + calculatedVat, 2);
                                }
                                else
                                {
                                    cmd.Parameters.Add("@brutto_osszeg", NpgsqlDbType.Numeric).Value = DBNull.Value;
                                }
                            }
                            else
                            {
                                cmd.Parameters.Add("@netto_osszeg", NpgsqlDbType.Numeric).Value = DBNull.Value;
                                cmd.Parameters.Add("@afa_osszeg", NpgsqlDbType.Numeric).Value = DBNull.Value;
                                cmd.Parameters.Add("@afa_szazalek", NpgsqlDbType.Numeric).Value = DBNull.Value;
                                cmd.Parameters.Add("@brutto_osszeg", NpgsqlDbType.Numeric).Value = DBNull.Value;
                            }

                            // Each line is a separate insert on the shared connection and
                            // transaction.
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                // Nothing is committed until the header and every line have been inserted.
                tran.Commit();
            }
        }

        /// <summary>
        /// Processes one issue day per call. It pages through the digest until the page counter
        /// passes the page count reported by the service, then advances the stored day by one.
        /// </summary>
        public void QueryInvoices()
        {
            int currentPage = 1;
            int availablePage;

            // Kept only for this call, so it removes repeats within a run. Repeats across runs are
            // caught by InvoiceExists.
            var processedInvoices = new HashSet<string>();
            // The day comes from the database and is never later than today. When the stored day
            // is today, a run queries today and stores tomorrow. The next run clamps that back to
            // today and queries today again, and already saved invoices are skipped.
            var utolso_szallitoi_szamla_datum = GetNavSzallitoiSzamlaDatum();

            do
            {
                // The same day is queried on each page. Only the page number changes between
                // iterations.
                var queryInvoiceDigestResponse = QueryInvoiceDigest(currentPage, utolso_szallitoi_szamla_datum);

                // An empty digest ends the run at once, but the day still moves forward. A day
                // with no invoices is not queried again.
                if (queryInvoiceDigestResponse.invoiceDigestResult.invoiceDigest == null)
                {
                    // The new day is one day after the day that was queried, not one day after
                    // today.
                    UpdateNavSzallitoiSzamlaDatum(utolso_szallitoi_szamla_datum.AddDays(1));
                    return;
                }

                foreach (var invoiceDigest in queryInvoiceDigestResponse.invoiceDigestResult.invoiceDigest)
                {
                    // Guards against the same invoice showing up on more than one page within this
                    // run; the key is the number and the supplier tax number, so two suppliers
                    // using the same number are both handled.
                    if (!processedInvoices.Add(invoiceDigest.supplierTaxNumber + "|" + invoiceDigest.invoiceNumber))
                        continue;

                    // The digest's supplier tax number is passed as adoszam, the column used for
                    // the lookup.
                    if (InvoiceExists(invoiceDigest.invoiceNumber, invoiceDigest.supplierTaxNumber))
                        continue;

                    var invoiceWrappers = QueryInvoiceData(invoiceDigest.invoiceNumber, invoiceDigest.supplierTaxNumber);

                    foreach (var wrapper in invoiceWrappers)
                    {
                        // A wrapper with an empty invoice list would fail inside SaveInvoiceData,
                        // which reads the first body.
                        SaveInvoiceData(wrapper.InvoiceNumber, wrapper.InvoiceIssueDate, wrapper.Invoices);
                    }
                }

                // The page count is read again from every response. With a count of 3, pages 1, 2
                // and 3 are fetched and the loop ends when the counter reaches 4.
                availablePage = queryInvoiceDigestResponse.invoiceDigestResult.availablePage;
                currentPage++;
            }
            while (currentPage <= availablePage);

            // Runs only when all pages were fetched. An exception on any page leaves the stored
            // day unchanged, so the next run repeats the same day.
            UpdateNavSzallitoiSzamlaDatum(utolso_szallitoi_szamla_datum.AddDays(1));
        }

        /// <summary>
        /// Reads the day to query from the tulajdonos table. A day later than today is replaced by
        /// today, and a missing or NULL value gives a fixed fallback date.
        /// </summary>
        private DateTime GetNavSzallitoiSzamlaDatum()
        {
            using (var conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(
                    "SELECT nav_szallitoi_szamla_datum FROM tulajdonos LIMIT 1", conn))
                {
                    var result = cmd.ExecuteScalar();
                    var fetchdate = DateTime.Today;
                    // ExecuteScalar returns null when there is no row and DBNull when the column
                    // is NULL. Neither one is a DateTime, so both reach the fallback.
                    if (result != DBNull.Value && result is DateTime dt)
                    {
                        return dt > fetchdate ? fetchdate : dt;
                    }
                    return new DateTime(2025, 1, 1); // fallback if not set
                }
            }
        }

        /// <summary>
        /// The UPDATE has no WHERE clause, so it writes the new day into this column on every row
        /// of the tulajdonos table.
        /// </summary>
        private void UpdateNavSzallitoiSzamlaDatum(DateTime ujDatum)
        {
            using (var conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(
                    "UPDATE tulajdonos SET nav_szallitoi_szamla_datum = @ujDatum", conn))
                {
                    cmd.Parameters.AddWithValue("ujDatum", ujDatum);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
