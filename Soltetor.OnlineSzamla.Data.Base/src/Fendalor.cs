/*
 * Records the program's activity and problem invoices in two PostgreSQL databases: the customer
 * database reached through pc, and a separate support database named by the InfoCenter connection
 * string. FendalorNaplozas stamps the last run for the owner's tax number in the support database.
 * It then copies up to three selected invoices from the customer database into the support
 * database and marks each one in the customer database, so later runs skip it. The _currentip_NAV
 * methods keep one row per local address in the customer database, storing heartbeat and
 * communication-start times, and OnlineSzamlaKuldoProgramKommunikacioFolyamatban counts recent
 * starts. The two error loggers each write a message to one database or the other and swallow
 * every exception.
 */
using Soltetor.OnlineSzamla.Communication.Base;
using Soltetor.Utils;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Configuration;
using System.Text;

namespace Soltetor.OnlineSzamla.Data.Base
{
    /// <summary>
    /// Holds no fields; every method opens and disposes its own connections, so the only state that
    /// calls share is rows in the databases.
    /// </summary>
    public static class Fendalor
    {
        /// <summary>
        /// This method is not wrapped in a try block, so a missing InfoCenter entry, a connection
        /// failure or a parse error reaches the caller. A missing entry fails because the indexer
        /// returns null and reading ConnectionString then throws. The two error-logging methods at
        /// the end behave differently and swallow their exceptions.
        /// </summary>
        public static void FendalorNaplozas(PostgresConnection pc, Tulajdonos tulajdonos)
        {
            // The support database is a server separate from the customer database in pc, named by
            // the program's InfoCenter connection string, so every call opens a second connection.
            String infoCenterConnString = ConfigurationManager.ConnectionStrings["InfoCenter"].ConnectionString;
            // Program ki és bekapcsolásának rögzítése a Fendalor-es Postgres adatbázisában
            using (NpgsqlConnection conn_fendalor = new NpgsqlConnection(infoCenterConnString))
            {
                conn_fendalor.Open();

                // lementjük, hogy mikor volt utoljára a NAV Online Számla program használata
                var howManyCommand = new NpgsqlCommand(@"SELECT count(*) FROM kr_2007_nav_kliens_info WHERE adoszam = :adoszam", conn_fendalor);
                howManyCommand.Parameters.AddWithValue("adoszam", tulajdonos.TulajdonosAdoszam);
                // count(*) comes back as a PostgreSQL bigint, which Npgsql returns as Int64, hence
                // the cast to long. Zero means the tax number has never been recorded, so a row is
                // inserted; otherwise every row with that tax number gets its timestamp refreshed.
                long howMany = (long)howManyCommand.ExecuteScalar();
                if (howMany == 0)
                {
                    // The name is written only on first insert; the update branch refreshes the
                    // timestamp alone, so a later name change is not carried over.
                    NpgsqlCommand saveCommand = new NpgsqlCommand(@"INSERT INTO kr_2007_nav_kliens_info (adoszam, utolso_mukodes, nev) VALUES (:adoszam, (SELECT current_timestamp), :nev)", conn_fendalor);
                    saveCommand.Parameters.AddWithValue("adoszam", tulajdonos.TulajdonosAdoszam);
                    saveCommand.Parameters.AddWithValue("nev", tulajdonos.TulajdonosNev1);
                    saveCommand.ExecuteNonQuery();
                }
                else
                {
                    NpgsqlCommand updateCommand = new NpgsqlCommand(@"UPDATE kr_2007_nav_kliens_info SET utolso_mukodes = (SELECT current_timestamp) WHERE adoszam = :adoszam", conn_fendalor);
                    updateCommand.Parameters.AddWithValue("adoszam", tulajdonos.TulajdonosAdoszam);
                    updateCommand.ExecuteNonQuery();
                }

                // lementjük, hogy a számlák közül melyik nem lett feldolgozva valamilyen hiba miatt
                string customerDBConnString = pc.GetConnectionString();
                // conn_fendalor stays open for the whole loop below, so each invoice read through
                // this connection can be checked and copied into the support database as it comes.
                using (NpgsqlConnection conn_Customer = new NpgsqlConnection(customerDBConnString))
                {
                    conn_Customer.Open();

                    NpgsqlCommand availableCommand;
                    // For TH_Szamla and Ber_Szamla the rows come from szamla, and the query
                    // supplies the constant time '0:0:0' and document kind 5 instead of reading
                    // them from columns. Every other program reads raktar_mozgas_fej with its own
                    // datum, ido and bizonylat_fajta.
                    if (pc.MainProgramName == "TH_Szamla")
                    {
                        // An invoice qualifies when it is marked for sending, was aborted or
                        // carries warning or abort codes, and has not yet been copied
                        // (fendalor_log = 0). LIMIT 3 keeps each run short, and the rest are
                        // picked up on later runs.
                        availableCommand = new NpgsqlCommand(@"SELECT rmf.szamla_datum as datum, '0:0:0' as ido, 5 as bizonylat_fajta, szamla_bizonylatszam as bizonylatszam, rmf.kod, nav.transaction_id, nav.invoice_status, nav.query_timestamp, convert_from(nav.inv_stat_response::bytea, 'UTF8') as inv_stat_response
                            FROM szamla rmf
                            INNER JOIN nav_invoices nav ON nav.fej_kod = rmf.kod
                            WHERE (rmf.nav_kuldendo > 0)
                              AND ((nav.invoice_status = 'ABORTED') OR (nav.warn_error_codes <> '') OR (nav.abort_error_codes <> ''))
                              AND (nav.fendalor_log = 0)
                            LIMIT 3", conn_Customer);
                    }
                    else
                    {
                        // Ber_Szamla runs the same query text as TH_Szamla, and all three queries
                        // return the same column names, so the reading loop needs no branch.
                        if (pc.MainProgramName == "Ber_Szamla")
                        {
                            availableCommand = new NpgsqlCommand(@"SELECT rmf.szamla_datum as datum, '0:0:0' as ido, 5 as bizonylat_fajta, szamla_bizonylatszam as bizonylatszam, rmf.kod, nav.transaction_id, nav.invoice_status, nav.query_timestamp, convert_from(nav.inv_stat_response::bytea, 'UTF8') as inv_stat_response
                            FROM szamla rmf
                            INNER JOIN nav_invoices nav ON nav.fej_kod = rmf.kod
                            WHERE (rmf.nav_kuldendo > 0)
                              AND ((nav.invoice_status = 'ABORTED') OR (nav.warn_error_codes <> '') OR (nav.abort_error_codes <> ''))
                              AND (nav.fendalor_log = 0)
                            LIMIT 3", conn_Customer);

                        }
                        else
                        {
                            availableCommand = new NpgsqlCommand(@"SELECT rmf.datum, rmf.ido, rmf.bizonylat_fajta, rmf.bizonylatszam, rmf.kod, nav.transaction_id, nav.invoice_status, nav.query_timestamp, convert_from(nav.inv_stat_response::bytea, 'UTF8') as inv_stat_response
                            FROM raktar_mozgas_fej rmf
                            INNER JOIN nav_invoices nav ON nav.fej_kod = rmf.kod
                            WHERE (rmf.nav_kuldendo > 0)
                              AND ((nav.invoice_status = 'ABORTED') OR (nav.warn_error_codes <> '') OR (nav.abort_error_codes <> ''))
                              AND (nav.fendalor_log = 0)
                            LIMIT 3", conn_Customer);
                        }
                    }

                    // While this reader is open, conn_Customer cannot run another command, because
                    // Npgsql allows one active command per connection. That is why the flag update
                    // further down opens conn_Customer_2.
                    using (NpgsqlDataReader availableInvoiceReader = availableCommand.ExecuteReader())
                    {
                        while (availableInvoiceReader.Read())
                        {
                            // Every value goes through ToString and is parsed again. A NULL column
                            // becomes an empty string, on which int.Parse and Convert.ToDateTime
                            // throw FormatException and end the run; rows not yet reached keep
                            // fendalor_log = 0 for the next call.
                            int kod = int.Parse(availableInvoiceReader["kod"].ToString());
                            string bizonylatszam = availableInvoiceReader["bizonylatszam"].ToString();
                            int bizonylat_fajta = int.Parse(availableInvoiceReader["bizonylat_fajta"].ToString());
                            string transaction_id = availableInvoiceReader["transaction_id"].ToString();
                            String invoice_status = availableInvoiceReader["invoice_status"].ToString();
                            DateTime query_timestamp = Convert.ToDateTime(availableInvoiceReader["query_timestamp"].ToString());
                            DateTime bizonylat_datum = Convert.ToDateTime(availableInvoiceReader["datum"].ToString());
                            // A time-only string parses to the current date at that time, so the
                            // constant '0:0:0' from the szamla queries becomes today's date at
                            // midnight.
                            DateTime bizonylat_ido = Convert.ToDateTime(availableInvoiceReader["ido"].ToString());
                            string inv_stat_response = availableInvoiceReader["inv_stat_response"].ToString();

                            NpgsqlCommand notLoggedCommand = new NpgsqlCommand(@"SELECT count(*) 
                                    FROM kr_2007_nav_szamla_kuldes
                                   WHERE transaction_id = :transaction_id", conn_fendalor);
                            notLoggedCommand.Parameters.AddWithValue("transaction_id", transaction_id);
                            long howManyNotLogged = (long)notLoggedCommand.ExecuteScalar();
                            // Checking transaction_id in the support table keeps a resend from
                            // creating a duplicate record if the customer flag was never set; the
                            // flag is then set below all the same.
                            if (howManyNotLogged == 0)
                            {
                                NpgsqlCommand newLogCommand = new NpgsqlCommand(@"INSERT INTO kr_2007_nav_szamla_kuldes (fej_kod, adoszam, bizonylatszam, letrejott_datum, letrejott_ido, bizonylat_fajta, 
                                                                             transaction_id, invoice_status, query_timestamp, inv_stat_response)
                                                                     VALUES (:fej_kod, :adoszam, :bizonylatszam, :letrejott_datum, :letrejott_ido, :bizonylat_fajta, 
                                                                             :transaction_id, :invoice_status, :query_timestamp, :inv_stat_response)", conn_fendalor);
                                newLogCommand.Parameters.AddWithValue("fej_kod", kod);
                                newLogCommand.Parameters.AddWithValue("adoszam", tulajdonos.TulajdonosAdoszam);
                                newLogCommand.Parameters.AddWithValue("bizonylatszam", bizonylatszam);
                                newLogCommand.Parameters.AddWithValue("letrejott_datum", bizonylat_datum);
                                newLogCommand.Parameters.AddWithValue("letrejott_ido", bizonylat_ido);
                                newLogCommand.Parameters.AddWithValue("bizonylat_fajta", bizonylat_fajta);
                                newLogCommand.Parameters.AddWithValue("transaction_id", transaction_id);
                                newLogCommand.Parameters.AddWithValue("invoice_status", invoice_status);
                                newLogCommand.Parameters.AddWithValue("query_timestamp", query_timestamp);
                                // convert_from turned the customer bytea into text in the query;
                                // here the text is encoded back to UTF-8 bytes and passed with an
                                // explicit Bytea type.
                                newLogCommand.Parameters.AddWithValue("inv_stat_response", NpgsqlDbType.Bytea, System.Text.Encoding.UTF8.GetBytes(inv_stat_response));
                                newLogCommand.ExecuteNonQuery();
                            }

                            // A fresh connection is opened per row while the reader still holds
                            // conn_Customer. Setting fendalor_log = 1 takes the invoice out of the
                            // fendalor_log = 0 filter, so the next run picks up the next three.
                            // The update matches by transaction_id, so every nav_invoices row
                            // sharing that id is marked.
                            using (NpgsqlConnection conn_Customer_2 = new NpgsqlConnection(customerDBConnString))
                            {
                                conn_Customer_2.Open();
                                NpgsqlCommand customerUpdateCommand = new NpgsqlCommand(@"UPDATE nav_invoices SET fendalor_log = 1 WHERE transaction_id = :transaction_id", conn_Customer_2);
                                customerUpdateCommand.Parameters.AddWithValue("transaction_id", transaction_id);
                                customerUpdateCommand.ExecuteNonQuery();
                                conn_Customer_2.Close();
                            }
                        }
                    }

                    conn_fendalor.Close();
                    conn_Customer.Close();
                }
            }
        }

        /// <summary>
        /// Heartbeat keyed by local address. The insert sets both lastsign and connect to the
        /// current date and time; the update refreshes lastsign only, so connect_date and
        /// connect_time keep the moment the address was first seen.
        /// </summary>
        public static void OnlineSzamlaKuldoProgramMukodesJelzo(PostgresConnection pc)
        {
            String Local_IP = Network.GetLocalIPAddress();
            /* Előfizetői adatbázis Connection String*/
            string connString = pc.GetConnectionString();
            // Program bekapcsolásának rögzítése a DB-ben
            using (NpgsqlConnection conn = new NpgsqlConnection(connString))
            {
                conn.Open();

                // lementjük, hogy mikor volt utoljára a NAV Online Számla program használata
                var pcsCommand = new NpgsqlCommand(@"SELECT count(*) FROM _currentip_nav WHERE local_ip = :local_ip", conn);
                pcsCommand.Parameters.AddWithValue("local_ip", Local_IP);
                long pcs = (long)pcsCommand.ExecuteScalar();
                if (pcs == 0)
                {
                    // _currentip_NAV and _currentip_nav are unquoted, and PostgreSQL folds
                    // unquoted identifiers to lower case, so both spellings name the same table.
                    NpgsqlCommand insertCommand = new NpgsqlCommand(@"INSERT INTO _currentip_NAV (lastsign_date, lastsign_time, local_ip, connect_date, connect_time)
                                          VALUES ((SELECT current_date), (SELECT current_time), :local_ip, (SELECT current_date), (SELECT current_time))", conn);
                    insertCommand.Parameters.AddWithValue("local_ip", Local_IP);
                    insertCommand.ExecuteNonQuery();
                }
                else
                {
                    NpgsqlCommand updateCommand = new NpgsqlCommand(@"UPDATE _currentip_NAV SET lastsign_date = (SELECT current_date), 
                                                    lastsign_time = (SELECT current_time)
                                           WHERE local_ip = :local_ip", conn);
                    updateCommand.Parameters.AddWithValue("local_ip", Local_IP);
                    updateCommand.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Stamps comm_start for this address with the current timestamp. A first-seen address gets
        /// a full row with lastsign and connect set as well. An existing row changes comm_start
        /// only and leaves lastsign to OnlineSzamlaKuldoProgramMukodesJelzo.
        /// </summary>
        public static void OnlineSzamlaKuldoProgramKommunikacioKezdetJelzo(PostgresConnection pc)
        {
            String Local_IP = Network.GetLocalIPAddress();
            /* Előfizetői adatbázis Connection String*/
            string connString = pc.GetConnectionString();
            // Program bekapcsolásának rögzítése a DB-ben
            using (NpgsqlConnection conn = new NpgsqlConnection(connString))
            {
                conn.Open();

                // lementjük, hogy mikor volt utoljára a NAV Online Számla program használata
                var pcsCommand = new NpgsqlCommand(@"SELECT count(*) FROM _currentip_NAV WHERE local_ip = :local_ip", conn);
                pcsCommand.Parameters.AddWithValue("local_ip", Local_IP);
                long pcs = (long)pcsCommand.ExecuteScalar();
                if (pcs == 0)
                {
                    NpgsqlCommand insertCommand = new NpgsqlCommand(@"INSERT INTO _currentip_NAV (lastsign_date, lastsign_time, local_ip, connect_date, connect_time, comm_start)
                                          VALUES ((SELECT current_date), (SELECT current_time), :local_ip, (SELECT current_date), (SELECT current_time), (SELECT current_timestamp))", conn);
                    insertCommand.Parameters.AddWithValue("local_ip", Local_IP);
                    insertCommand.ExecuteNonQuery();
                }
                else
                {
                    NpgsqlCommand updateCommand = new NpgsqlCommand(@"UPDATE _currentip_NAV SET comm_start = (SELECT current_timestamp)
                                           WHERE local_ip = :local_ip", conn);
                    updateCommand.Parameters.AddWithValue("local_ip", Local_IP);
                    updateCommand.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Counts rows for any address, not only this machine's, whose comm_start falls inside the
        /// last RepeatTimer minus 10 seconds; a nonzero result means some address stamped
        /// comm_start within that window. Example: with RepeatTimer 300 the window is 290 seconds,
        /// so a start 200 seconds ago counts and one 295 seconds ago does not.
        /// </summary>
        public static int OnlineSzamlaKuldoProgramKommunikacioFolyamatban(PostgresConnection pc)
        {
            String Local_IP = Network.GetLocalIPAddress();
            // NavParameter opens its own connection to read the settings row before this method
            // opens its own. A stored RepeatTimer of 0 already arrives here as 300.
            NavParameter navParam = new NavParameter(pc);
            int nrepeat_timer = navParam.RepeatTimer - 10;
            String repeat_timer = nrepeat_timer.ToString();
            /* Előfizetői adatbázis Connection String*/
            string connString = pc.GetConnectionString();
            using (NpgsqlConnection conn = new NpgsqlConnection(connString))
            {
                conn.Open();

                // The integer text is spliced into the interval literal, so 290 becomes interval
                // '290 second'. Both this comparison and the comm_start stamp use the database
                // server's current_timestamp.
                var pcsCommand = new NpgsqlCommand(@"SELECT count(*) FROM _currentip_NAV WHERE comm_start > current_timestamp -  interval '" + repeat_timer + " second'", conn);
                pcsCommand.Parameters.AddWithValue("local_ip", Local_IP);
                long pcs = (long)pcsCommand.ExecuteScalar();
                return (int)pcs;
            }
        }
        
        /// <summary>
        /// Writes a timestamped error with the owner's tax number and name to kr_2007_nav_hiba in
        /// the support database. Any exception, including a missing InfoCenter entry or a null
        /// message, is caught and the method just returns, so a failed log write does not reach the
        /// caller.
        /// </summary>
        public static void FendalorHibaNaplozas(Tulajdonos tulajdonos, String hiba_uzenet)
        {
            try
            {
                String infoCenterConnString = ConfigurationManager.ConnectionStrings["InfoCenter"].ConnectionString;
                using (NpgsqlConnection conn_fendalor = new NpgsqlConnection(infoCenterConnString))
                {
                    conn_fendalor.Open();
                    NpgsqlCommand saveCommand = new NpgsqlCommand(@"INSERT INTO kr_2007_nav_hiba (adoszam, esemeny_timestamp, nev, hiba) VALUES (:adoszam, (SELECT current_timestamp), :nev, :hiba_uzenet)", conn_fendalor);
                    saveCommand.Parameters.AddWithValue("adoszam", tulajdonos.TulajdonosAdoszam);
                    saveCommand.Parameters.AddWithValue("nev", tulajdonos.TulajdonosNev1);
                    // Messages longer than 5000 characters are cut to their first 5000; for
                    // example, a 6200-character message is stored as characters 0 to 4999. Shorter
                    // messages are stored whole.
                    saveCommand.Parameters.AddWithValue("hiba_uzenet", hiba_uzenet.Length > 5000 ? hiba_uzenet.Substring(0, 5000) : hiba_uzenet);
                    saveCommand.ExecuteNonQuery();
                    conn_fendalor.Close();
                }
            }
            catch (TimeoutException)
            {
                return;
            }
            catch (Exception)
            {
                return;
            }
        }
        /// <summary>
        /// Customer-database counterpart of FendalorHibaNaplozas. It writes only the timestamp and
        /// the message to nav_hiba, with no truncation and no owner details, and it also catches
        /// every exception, so a null pc just results in no row.
        /// </summary>
        public static void HibaNaplozas(PostgresConnection pc, String hiba_uzenet)
        {
            try
            {
                string customerDBConnString = pc.GetConnectionString();
                using (NpgsqlConnection conn_Customer = new NpgsqlConnection(customerDBConnString))
                {
                    conn_Customer.Open();
                    NpgsqlCommand saveCommand = new NpgsqlCommand(@"INSERT INTO nav_hiba (esemeny_timestamp, hiba) VALUES ((SELECT current_timestamp), :hiba_uzenet)", conn_Customer);
                    saveCommand.Parameters.AddWithValue("hiba_uzenet", hiba_uzenet);
                    saveCommand.ExecuteNonQuery();
                    conn_Customer.Close();
                }
            }
            catch (TimeoutException)
            {
                return;
            }
            catch (Exception)
            {
                return;
            }
        }
    }
}
