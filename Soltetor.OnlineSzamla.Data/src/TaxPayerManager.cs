/*
 * Queries NAV taxpayer data and records the results in the partner table. QueryTaxPayer builds one
 * taxpayer query, writes it to a file named by the tax number, sends it and returns the
 * deserialized reply. PartnerAdoszamokEllenorzese runs only for "KerRend". It selects up to 30
 * partners that are due for a check, classifies each one and calls QueryTaxPayer only for partners
 * classified 0. It then writes a status and a timestamp back to every selected row. The fresh
 * timestamp drops checked rows from the selection, so repeated runs work through the remaining
 * partners batch by batch.
 */
using Soltetor.OnlineSzamla.Communication;
using Soltetor.OnlineSzamla.Data;
using Soltetor.Utils;
using Npgsql;
using System;
using System.Xml.Serialization;

namespace Soltetor.OnlineSzamla.Data
{
    public static class TaxPayerManager
    {
        public static QueryTaxpayerResponse QueryTaxPayer(Soltetor.Utils.PostgresConnection pc, string taxnumber)
        {
            Tulajdonos tulajdonos = new Tulajdonos(pc);
            NavParameter navParameter = new NavParameter(pc);

            // Tulajdonos, NavParameter and RequestId each open their own database connection. A
            // batch of 30 checks therefore repeats these reads for every partner.
            string requestId = new RequestId(pc).Value;
            DateTime currentDateTime = DateHelper.GetUTCTime();

            QueryTaxpayerRequest requestObject = new QueryTaxpayerRequest
            {
                header = new BasicHeaderType(requestId, currentDateTime),
                user = new UserHeaderType(requestId, currentDateTime, tulajdonos),
                software = new SoftwareType(),
                taxNumber = taxnumber
            };

            // The file names are keyed by tax number, not by request id. Querying the same number
            // again overwrites the earlier request and response files.
            string fileName = $"{Directories.XMLDirectory}/query_taxpayer_{taxnumber}.xml";
            XmlSerializer xmlRequestSerializer = new XmlSerializer(typeof(QueryTaxpayerRequest));
            using (System.IO.FileStream fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Create))
            {
                xmlRequestSerializer.Serialize(fileStream, requestObject);
            }

            XMLModifier.ModifyXMLFile(fileName);

            RequestSender requestSender = new RequestSender(URLBuilder.GetURL(navParameter.InvoiceEnvironment, InvoiceOperation.QueryTaxpayer));
            string response = requestSender.Send(fileName);

            string responseFileName = $"{Directories.XMLDirectory}/query_taxpayer_response_{taxnumber}.xml";
            // The raw reply is written before parsing, so it survives a deserialization failure.
            System.IO.File.WriteAllText(responseFileName, response);

            XmlSerializer responseSerializer = new XmlSerializer(typeof(QueryTaxpayerResponse));
            QueryTaxpayerResponse queryTaxPayerResponse = null;
            using (System.IO.StringReader reader = new System.IO.StringReader(response))
            {
                queryTaxPayerResponse = responseSerializer.Deserialize(reader) as QueryTaxpayerResponse;
            }

            return queryTaxPayerResponse;
        }

        public static void PartnerAdoszamokEllenorzese(Soltetor.Utils.PostgresConnection pc,
                                                       Action<string> LogInfo)
        {
            // For any other program name the method returns without logging or touching the
            // database.
            if (pc.MainProgramName == "KerRend")
            {
                LogInfo("Adószám ellenőrzési folyamat kezdődik...");

                using (NpgsqlConnection selectConnection = new NpgsqlConnection(pc.GetConnectionString()))
                {
                    // A second connection is needed because the reader keeps the first one busy
                    // until it is disposed. The updates are sent on updateConnection while the rows are still
                    // being read.
                    using (NpgsqlConnection updateConnection = new NpgsqlConnection(pc.GetConnectionString()))
                    {
                        selectConnection.Open();
                        updateConnection.Open();
                        // Selects rows that were never checked or were last checked more than 7
                        // days ago, with a non-empty adoszam and a country of 'Magyarország' or
                        // empty. ORDER BY 1 sorts by kod. LIMIT 30 caps one run.
                        NpgsqlCommand selectCommand = new NpgsqlCommand("SELECT kod, adoszam, afa_mentes_forgalom, afa_mentes_forgalom_eu\r\n" +
                                                              "                    FROM partner p\r\n" +
                                                              "                   WHERE ((adoszam_ellenorizve is null) or (adoszam_ellenorizve < CURRENT_TIMESTAMP - interval '7 day'))\r\n" +
                                                              "                     AND (not(adoszam is null)) AND (not(adoszam = ''))\r\n" +
                                                              "                     AND ((orszag = 'Magyarország') or (orszag = ''))\r\n" +
                                                              "                   ORDER BY 1\r\n" +
                                                              "                   LIMIT 30", selectConnection);
                        using (NpgsqlDataReader sqlDataReader = selectCommand.ExecuteReader())
                        {
                            while (sqlDataReader.Read())
                            {
                                int kod = int.Parse(sqlDataReader["kod"].ToString());
                                string adoszam = sqlDataReader["adoszam"].ToString();
                                LogInfo($"{sqlDataReader["adoszam"].ToString()} adószám ellenőrzése");
                                int nemzetkozi_azon = 0;
                                // The EU flag takes precedence: both flags 1 gives 1, only
                                // afa_mentes_forgalom 1 gives 2, otherwise 0. These parses sit
                                // outside the try, so a non-integer value ends the whole run with
                                // an exception.
                                if (int.Parse(sqlDataReader["afa_mentes_forgalom_eu"].ToString()) == 1)
                                    nemzetkozi_azon = 1;
                                else if (int.Parse(sqlDataReader["afa_mentes_forgalom"].ToString()) == 1)
                                    nemzetkozi_azon = 2;
                                else
                                    nemzetkozi_azon = 0;

                                // Classes 1 and 2 get "EUTAG" or "KÜLFÖLDI" directly and are never
                                // sent to NAV.
                                string statusz = "OK";
                                if (adoszam == "")
                                    statusz = "NINCS";
                                else if (nemzetkozi_azon == 1)
                                    statusz = "EUTAG";
                                else if (nemzetkozi_azon == 2)
                                    statusz = "KÜLFÖLDI";

                                if (nemzetkozi_azon == 0)
                                {
                                    try
                                    {

                                        // Only the first 8 characters are queried, so
                                        // "12345678-1-42" becomes "12345678". A shorter adoszam
                                        // throws here, inside the try, and gives "ERR".
                                        string taxnumber = adoszam.Substring(0, 8);
                                        QueryTaxpayerResponse result = QueryTaxPayer(pc, taxnumber);
                                        // A reply with funcCode OK gives "OK" when
                                        // taxpayerValidity is true and "HIBÁS" when it is false.
                                        // Any other funcCode, or any exception from the request or
                                        // parsing, gives "ERR". One failing partner therefore does
                                        // not stop the batch.
                                        if (result.result.funcCode == FunctionCodeType.OK)
                                        {
                                            if (result.taxpayerValidity)
                                            {
                                                statusz = "OK";
                                            }
                                            else
                                            {
                                                statusz = "HIBÁS";
                                            }
                                        }
                                        else
                                        {
                                            statusz = "ERR";
                                        }
                                    }
                                    catch
                                    {
                                        statusz = "ERR";
                                    }
                                }

                                // Every selected row is updated, including "ERR" results. After
                                // that, a row is selected again only once 7 days have passed. The
                                // ":"-prefixed placeholders match the parameter names added
                                // without the prefix.
                                NpgsqlCommand updateCommand = new NpgsqlCommand(@"UPDATE partner 
                                 SET adoszam_ellenorizve = now(),
                                     adoszam_ellenorzes_eredmenye = :statusz,
                                     adoszam_nemzetkozi_azonositas = :nemzetkozi_azonositas
                               WHERE kod = :kod", updateConnection);
                                updateCommand.Parameters.AddWithValue("kod", kod);
                                updateCommand.Parameters.AddWithValue("statusz", statusz);
                                updateCommand.Parameters.AddWithValue("nemzetkozi_azonositas", nemzetkozi_azon);
                                updateCommand.ExecuteNonQuery();
                            }
                        }
                        updateConnection.Close();
                        selectConnection.Close();
                    }
                }
                // This closing log is written only if no exception escaped the loop.
                LogInfo("... adószám ellenőrzési folyamat végetért.");
            }
        }
    }
}
