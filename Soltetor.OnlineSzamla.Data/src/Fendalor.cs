/*
 * Keeps a NAV online invoice sender's status in two PostgreSQL databases: a central one named by
 * the "InfoCenter" connection string and the program's local one reached through
 * PostgresConnection. FendalorNaplozas refreshes the taxpayer's central row, then copies at most
 * three ABORTED invoice results from the local nav_invoices table to the central
 * kr_2007_nav_szamla_kuldes table and flags each copied row locally. Three methods keep one row
 * per local IP address in _currentip_NAV: a heartbeat, a mark for the start of communication, and
 * a count of recent starts. The comm_start written by the start mark is the value the count reads.
 * Two error loggers write to the central or the local error table. No state is shared between
 * calls: every method opens and disposes its own connections.
 */
using Soltetor.Utils;
using Npgsql;
using System;
using System.Configuration;
using System.Text;

namespace Soltetor.OnlineSzamla.Data
{
    public static class Fendalor
    {
        /// <summary>
        /// Uses three connections: cn to the central database, cnKer to the local one for reading,
        /// and cnMulti, opened anew for each row read, for the local flag update. tulajdonos must
        /// not be null, because its tax number is read before anything is written.
        /// </summary>
        public static void FendalorNaplozas(PostgresConnection pc, Tulajdonos tulajdonos)
        {
            // If there is no "InfoCenter" entry, the indexer returns null and reading
            // ConnectionString throws NullReferenceException. Unlike FendalorHibaNaplozas, nothing
            // here catches it.
            string connectionString = ConfigurationManager.ConnectionStrings["InfoCenter"].ConnectionString;

            using (NpgsqlConnection cn = new NpgsqlConnection(connectionString))
            {
                cn.Open();

                // count(*) returns a PostgreSQL bigint, which arrives as Int64, so the cast to
                // long on the next line must stay long.
                NpgsqlCommand cmd = new NpgsqlCommand("SELECT count(*) FROM kr_2007_nav_kliens_info WHERE adoszam = :adoszam", cn);
                cmd.Parameters.AddWithValue("adoszam", tulajdonos.TulajdonosAdoszam);
                long count = (long)cmd.ExecuteScalar();

                // Keyed by tax number: the name is written only on the first insert, and later
                // calls refresh only utolso_mukodes. A changed TulajdonosNev1 therefore never
                // reaches an existing central row.
                if (count == 0)
                {
                    NpgsqlCommand insertCommand = new NpgsqlCommand("INSERT INTO kr_2007_nav_kliens_info (adoszam, utolso_mukodes, nev) VALUES (:adoszam, (SELECT current_timestamp), :nev)", cn);
                    insertCommand.Parameters.AddWithValue("adoszam", tulajdonos.TulajdonosAdoszam);
                    insertCommand.Parameters.AddWithValue("nev", tulajdonos.TulajdonosNev1);
                    insertCommand.ExecuteNonQuery();
                }
                else
                {
                    NpgsqlCommand updateCommand = new NpgsqlCommand("UPDATE kr_2007_nav_kliens_info SET utolso_mukodes = (SELECT current_timestamp) WHERE adoszam = :adoszam", cn);
                    updateCommand.Parameters.AddWithValue("adoszam", tulajdonos.TulajdonosAdoszam);
                    updateCommand.ExecuteNonQuery();
                }

                string connectionStringKer = pc.GetConnectionString();
                using (NpgsqlConnection cnKer = new NpgsqlConnection(connectionStringKer))
                {
                    cnKer.Open();

                    NpgsqlCommand cmdKer;
                    // The query is picked by program name. Every branch returns the same column
                    // names, so the reader loop below works unchanged for each of them.
                    if (pc.MainProgramName == "TH_Szamla")
                    {
                        // The szamla query returns the literal '0:0:0' as ido and 5 as
                        // bizonylat_fajta, so these rows always arrive with that time and document
                        // type.
                        cmdKer = new NpgsqlCommand(@"SELECT rmf.szamla_datum as datum, '0:0:0' as ido, 5 as bizonylat_fajta, szamla_bizonylatszam as bizonylatszam, rmf.kod, nav.transaction_id, nav.invoice_status, nav.query_timestamp, convert_from(nav.inv_stat_response::bytea, 'UTF8') as inv_stat_response
                            FROM szamla rmf
                            INNER JOIN nav_invoices nav ON nav.fej_kod = rmf.kod
                            WHERE (rmf.nav_kuldendo > 0)
                              AND (nav.invoice_status = 'ABORTED')
                              AND (nav.fendalor_log = 0)
                            LIMIT 3", cnKer);
                    }
                    else if (pc.MainProgramName == "Ber_Szamla")
                    {
                        cmdKer = new NpgsqlCommand(@"SELECT rmf.szamla_datum as datum, '0:0:0' as ido, 5 as bizonylat_fajta, szamla_bizonylatszam as bizonylatszam, rmf.kod, nav.transaction_id, nav.invoice_status, nav.query_timestamp, convert_from(nav.inv_stat_response::bytea, 'UTF8') as inv_stat_response
                            FROM szamla rmf
                            INNER JOIN nav_invoices nav ON nav.fej_kod = rmf.kod
                            WHERE (rmf.nav_kuldendo > 0)
                              AND (nav.invoice_status = 'ABORTED')
                              AND (nav.fendalor_log = 0)
                            LIMIT 3", cnKer);
                    }
                    else
                    {
                        // Any other program name reads from raktar_mozgas_fej, which supplies real
                        // ido and bizonylat_fajta columns.
                        cmdKer = new NpgsqlCommand(@"SELECT rmf.datum, rmf.ido, rmf.bizonylat_fajta, rmf.bizonylatszam, rmf.kod, nav.transaction_id, nav.invoice_status, nav.query_timestamp, convert_from(nav.inv_stat_response::bytea, 'UTF8') as inv_stat_response
                            FROM raktar_mozgas_fej rmf
                            INNER JOIN nav_invoices nav ON nav.fej_kod = rmf.kod
                            WHERE (rmf.nav_kuldendo > 0)
                              AND (nav.invoice_status = 'ABORTED')
                              AND (nav.fendalor_log = 0)
                            LIMIT 3", cnKer);
                    }

                    // Without ORDER BY, PostgreSQL picks an arbitrary set of up to three matching
                    // rows. Rows left out stay at fendalor_log = 0 and are picked up by a later
                    // call.
                    using (NpgsqlDataReader drKer = cmdKer.ExecuteReader())
                    {
                        while (drKer.Read())
                        {
                            // int.Parse throws on a null or non-integer kod. The exception leaves
                            // the method and also stops the remaining rows.
                            int fej_kod = int.Parse(drKer["kod"].ToString());
                            string bizonylatszam = drKer["bizonylatszam"].ToString();
                            int bizonylat_fajta = int.Parse(drKer["bizonylat_fajta"].ToString());
                            string transaction_id = drKer["transaction_id"].ToString();
                            string invoice_status = drKer["invoice_status"].ToString();
                            DateTime query_timestamp = Convert.ToDateTime(drKer["query_timestamp"].ToString());
                            DateTime datum = Convert.ToDateTime(drKer["datum"].ToString());
                            // For the szamla queries the string "0:0:0" has no date part, so
                            // Convert.ToDateTime gives midnight of the current day. The
                            // letrejott_ido value sent centrally carries today's date.
                            DateTime ido = Convert.ToDateTime(drKer["ido"].ToString());
                            // inv_stat_response was converted from bytea to text by convert_from
                            // in the SELECT, so it arrives here as a string.
                            string inv_stat_response = drKer["inv_stat_response"].ToString();

                            // The duplicate check runs on the central connection cn. That works
                            // while the reader is still open, because the reader belongs to cnKer.
                            NpgsqlCommand countKuldesCommand = new NpgsqlCommand(@"SELECT count(*) 
                                    FROM kr_2007_nav_szamla_kuldes
                                   WHERE transaction_id = :transaction_id", cn);
                            countKuldesCommand.Parameters.AddWithValue("transaction_id", transaction_id);
                            long kuldesCount = (long)countKuldesCommand.ExecuteScalar();

                            // The transaction id is the deduplication key: if the central side
                            // already has it, nothing is inserted, and the local flag is set
                            // either way.
                            if (kuldesCount == 0)
                            {
                                NpgsqlCommand insertKuldesCommand = new NpgsqlCommand(@"INSERT INTO kr_2007_nav_szamla_kuldes (fej_kod, adoszam, bizonylatszam, letrejott_datum, letrejott_ido, bizonylat_fajta, 
                                                                             transaction_id, invoice_status, query_timestamp, inv_stat_response)
                                                                     VALUES (:fej_kod, :adoszam, :bizonylatszam, :letrejott_datum, :letrejott_ido, :bizonylat_fajta, 
                                                                             :transaction_id, :invoice_status, :query_timestamp, :inv_stat_response)", cn);
                                insertKuldesCommand.Parameters.AddWithValue("fej_kod", fej_kod);
                                insertKuldesCommand.Parameters.AddWithValue("adoszam", tulajdonos.TulajdonosAdoszam);
                                insertKuldesCommand.Parameters.AddWithValue("bizonylatszam", bizonylatszam);
                                insertKuldesCommand.Parameters.AddWithValue("letrejott_datum", datum);
                                insertKuldesCommand.Parameters.AddWithValue("letrejott_ido", ido);
                                insertKuldesCommand.Parameters.AddWithValue("bizonylat_fajta", bizonylat_fajta);
                                insertKuldesCommand.Parameters.AddWithValue("transaction_id", transaction_id);
                                insertKuldesCommand.Parameters.AddWithValue("invoice_status", invoice_status);
                                insertKuldesCommand.Parameters.AddWithValue("query_timestamp", query_timestamp);
                                // The text is turned back into UTF-8 bytes and sent explicitly as
                                // Bytea, so the central column receives binary data, not text.
                                insertKuldesCommand.Parameters.AddWithValue("inv_stat_response", NpgsqlTypes.NpgsqlDbType.Bytea, Encoding.UTF8.GetBytes(inv_stat_response));
                                insertKuldesCommand.ExecuteNonQuery();
                            }

                            // Npgsql does not run a second command on a connection that still has
                            // an open data reader. That is why the local flag update needs its own
                            // connection instead of cnKer.
                            using (NpgsqlConnection cnMulti = new NpgsqlConnection(connectionStringKer))
                            {
                                cnMulti.Open();

                                // The flag is set only once the central side holds the row; if
                                // the insert throws, the row stays unlogged and is retried, never
                                // lost.
                                NpgsqlCommand cmdNav = new NpgsqlCommand(@"UPDATE nav_invoices SET fendalor_log = 1 WHERE transaction_id = :transaction_id", cnMulti);
                                cmdNav.Parameters.AddWithValue("transaction_id", transaction_id);
                                // Every nav_invoices row carrying this transaction_id is flagged,
                                // even if more than one matched.
                                cmdNav.ExecuteNonQuery();

                                cnMulti.Close();
                            }

                        }
                    }

                    cn.Close();
                    cnKer.Close();
                }
            }
        }

        /// <summary>
        /// Heartbeat keyed by the local IP string from Network.GetLocalIPAddress: the first call
        /// inserts a row, later calls move only its lastsign stamp.
        /// </summary>
        public static void OnlineSzamlaKuldoProgramMukodesJelzo(PostgresConnection pc)
        {
            string strLastIP = Network.GetLocalIPAddress();
            using (NpgsqlConnection cn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                cn.Open();

                // Unquoted identifiers fold to lowercase in PostgreSQL, so _currentip_nav here and
                // _currentip_NAV below name the same table.
                NpgsqlCommand cmd = new NpgsqlCommand(@"SELECT count(*) FROM _currentip_nav WHERE local_ip = :local_ip", cn);
                cmd.Parameters.AddWithValue("local_ip", strLastIP);
                long count = (long)cmd.ExecuteScalar();

                if (count == 0)
                {
                    // connect_date and connect_time are set only on this insert, so they keep the
                    // time this IP was first seen.
                    NpgsqlCommand insertCommand = new NpgsqlCommand(@"INSERT INTO _currentip_NAV (lastsign_date, lastsign_time, local_ip, connect_date, connect_time)
                                          VALUES ((SELECT current_date), (SELECT current_time), :local_ip, (SELECT current_date), (SELECT current_time))", cn);
                    insertCommand.Parameters.AddWithValue("local_ip", strLastIP);
                    insertCommand.ExecuteNonQuery();
                }
                else
                {
                    // The update refreshes lastsign_date and lastsign_time only. comm_start and
                    // the connect columns are left as they were.
                    NpgsqlCommand updateCommand = new NpgsqlCommand(@"UPDATE _currentip_NAV SET lastsign_date = (SELECT current_date), 
                                                    lastsign_time = (SELECT current_time)
                                           WHERE local_ip = :local_ip", cn);
                    updateCommand.Parameters.AddWithValue("local_ip", strLastIP);
                    updateCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A NAV-val való kommunikáció kezdetének jelzése.
        /// </summary>
        /// <param name="pc">Az adatbázishoz való kapcsolódás paraméterei.</param>
        public static void OnlineSzamlaKuldoProgramKommunikacioKezdetJelzo(PostgresConnection pc)
        {
            // Shares its row with the heartbeat above, keyed by the same local IP string.
            string strLastIP = Network.GetLocalIPAddress();
            using (NpgsqlConnection cn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                cn.Open();

                NpgsqlCommand cmd = new NpgsqlCommand(@"SELECT count(*) FROM _currentip_NAV WHERE local_ip = :local_ip", cn);
                cmd.Parameters.AddWithValue("local_ip", strLastIP);
                long count = (long)cmd.ExecuteScalar();

                if (count == 0)
                {
                    // When the IP has no row yet, the insert also fills the heartbeat and connect
                    // columns, so the row looks the same as one made by the heartbeat.
                    NpgsqlCommand insertCommand = new NpgsqlCommand(@"INSERT INTO _currentip_NAV (lastsign_date, lastsign_time, local_ip, connect_date, connect_time, comm_start)
                                          VALUES ((SELECT current_date), (SELECT current_time), :local_ip, (SELECT current_date), (SELECT current_time), (SELECT current_timestamp))", cn);
                    insertCommand.Parameters.AddWithValue("local_ip", strLastIP);
                    insertCommand.ExecuteNonQuery();
                }
                else
                {
                    // An existing row gets only a new comm_start. Its lastsign stamp is not
                    // refreshed by this call.
                    NpgsqlCommand updateCommand = new NpgsqlCommand(@"UPDATE _currentip_NAV SET comm_start = (SELECT current_timestamp)
                                           WHERE local_ip = :local_ip", cn);
                    updateCommand.Parameters.AddWithValue("local_ip", strLastIP);
                    updateCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Megmondja, van-e épp folyamatban kommunikáció a NAV-val.
        /// </summary>
        /// <param name="pc">Az adatbázishoz való kapcsolódás paraméterei.</param>
        /// <returns>A folyamatban levő NAV kommunikációk száma; ha nincs ilyen, akkor 0.</returns>
        public static int OnlineSzamlaKuldoProgramKommunikacioFolyamatban(PostgresConnection pc)
        {
            string strLastIP = Network.GetLocalIPAddress();
            NavParameter navParameter = new NavParameter(pc);
            // The window is RepeatTimer minus 10 seconds; the seconds unit comes from the interval
            // '1 second' factor below. For example, a RepeatTimer of 60 gives a 50-second window.
            // A RepeatTimer below 10 gives a negative window, which points into the future, so the
            // count is 0.
            int iIdotartam = navParameter.RepeatTimer - 10;

            using (NpgsqlConnection cn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                cn.Open();

                // Counts every row in the table whose comm_start lies inside the window. A row
                // whose comm_start was never set is NULL, fails the comparison and is not counted.
                NpgsqlCommand cmd = new NpgsqlCommand(@"SELECT count(*) FROM _currentip_NAV WHERE comm_start > current_timestamp - (:idotartam * interval '1 second')", cn);
                cmd.Parameters.AddWithValue("idotartam", iIdotartam);
                cmd.Parameters.AddWithValue("local_ip", strLastIP);
                long count = (long)cmd.ExecuteScalar();

                // The bigint count is narrowed to int. Each row is one IP address, so in practice
                // this is the number of senders that started within the window.
                return (int)count;
            }
        }

        /// <summary>
        /// Writes an error into the central database under this taxpayer's tax number and name,
        /// with the server's timestamp. Every failure is swallowed, so error logging never throws
        /// back into the caller's catch block.
        /// </summary>
        public static void FendalorHibaNaplozas(Tulajdonos tulajdonos, string hiba_uzenet)
        {
            try
            {
                // The connection string is read inside the try, so a missing "InfoCenter" entry is
                // swallowed here too, unlike in FendalorNaplozas.
                string connectionString = ConfigurationManager.ConnectionStrings["InfoCenter"].ConnectionString;

                using (NpgsqlConnection cn = new NpgsqlConnection(connectionString))
                {
                    cn.Open();

                    // The server fills esemeny_timestamp through current_timestamp, so the client
                    // clock plays no part.
                    NpgsqlCommand cmd = new NpgsqlCommand(@"INSERT INTO kr_2007_nav_hiba (adoszam, esemeny_timestamp, nev, hiba) VALUES (:adoszam, (SELECT current_timestamp), :nev, :hiba_uzenet)", cn);

                    cmd.Parameters.AddWithValue("adoszam", tulajdonos.TulajdonosAdoszam);
                    cmd.Parameters.AddWithValue("nev", tulajdonos.TulajdonosNev1);
                    cmd.Parameters.AddWithValue("hiba_uzenet", hiba_uzenet);
                    cmd.ExecuteNonQuery();
                    cn.Close();
                }
            }
            catch (Exception)
            {
                return;
            }
        }


        /// <summary>
        /// Kiírja a hibaüzenetet a nav_hiba táblába
        /// </summary>
        /// <param name="pc">Az adatbázishoz való kapcsolódás paraméterei.</param>
        /// <param name="hiba_uzenet">A naplózandó hibaüzenet.</param>
        public static void HibaNaplozas(PostgresConnection pc, string hiba_uzenet)
        {
            // Like FendalorHibaNaplozas, every failure is swallowed.
            try
            {
                // Writes to the program's local database, so it still works when the central
                // database cannot be reached.
                using (NpgsqlConnection cn = new NpgsqlConnection(pc.GetConnectionString()))
                {
                    cn.Open();

                    // The local nav_hiba row has no tax number or name, only the server timestamp
                    // and the message.
                    NpgsqlCommand cmd = new NpgsqlCommand(@"INSERT INTO nav_hiba (esemeny_timestamp, hiba) VALUES ((SELECT current_timestamp), :hiba_uzenet)", cn);

                    cmd.Parameters.AddWithValue("hiba_uzenet", hiba_uzenet);
                    cmd.ExecuteNonQuery();
                    cn.Close();
                }
            }
            catch (Exception)
            {
                return;
            }
        }

    }
}
