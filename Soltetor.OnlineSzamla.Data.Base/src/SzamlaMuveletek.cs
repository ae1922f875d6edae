/*
 * Sets and reads the nav_kuldendo flag on invoice headers in the customer database, and reports
 * their nav_invoices state. KuldendoSzamlakJelolese sets the flag to 1 on qualifying szamla rows.
 * KuldendoSzamlakSzama counts flagged headers that have no non-deleted nav_invoices row, and the
 * two lookups return one header's DONE count and its flag. Every method opens and disposes its own
 * connection. Where a header table is read, it is szamla for TH_Szamla and Ber_Szamla and
 * raktar_mozgas_fej otherwise.
 */
using Soltetor.Utils;
using Npgsql;

namespace Soltetor.OnlineSzamla.Data.Base
{
    public static class SzamlaMuveletek
    {
        /// <summary>
        /// Only Ber_Szamla and TH_Szamla get an update; for other programs the method reads the
        /// settings and opens a connection but changes nothing. A row qualifies when its flag is 0
        /// or NULL, its document number passes the check, and its date is on or after the later
        /// cutoff, or on or after the earlier cutoff with a non-empty partner tax number. Rows
        /// already flagged are left alone, so repeated calls mark only new rows.
        /// </summary>
        public static void KuldendoSzamlakJelolese(PostgresConnection pc)
        {
            NavParameter navParam = new NavParameter(pc);
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
              
                NpgsqlCommand command;
                if (pc.MainProgramName == "Ber_Szamla")
                {
                    // Ber_Szamla excludes an empty document number; TH_Szamla below excludes '-'.
                    // A NULL number or partner tax number makes its <> test unknown, so such a row
                    // does not pass that test. For example, an invoice dated between the cutoffs
                    // with an empty partner tax number stays 0, while the same invoice dated after
                    // the later cutoff becomes 1.
                    command = new NpgsqlCommand(@"UPDATE szamla
                         SET nav_kuldendo = 1
                       WHERE ((nav_kuldendo = 0) or (nav_kuldendo is null)) 
                         AND (SZAMLA_BizonylatSzam <> '')
                         AND ( (( szamla_datum >= '2020-07-01' ) AND (szamla_partneradoszam <> '')) OR ( szamla_datum >= '2021-01-01' ) ) ", conn);

                    command.Parameters.AddWithValue("nav_afa_hatar", navParam.AfaHatar);
                    command.Parameters.AddWithValue("kezdo_datum", navParam.KezdoDatum);
                    command.ExecuteNonQuery();
                }
                
                if (pc.MainProgramName == "TH_Szamla")
                {
                    command = new NpgsqlCommand(@"UPDATE szamla
                         SET nav_kuldendo = 1
                       WHERE ((nav_kuldendo = 0) or (nav_kuldendo is null)) 
                          AND (SZAMLA_BizonylatSzam <> '-')
                          AND ((( szamla_datum >= '2020-07-01' ) AND (szamla_partneradoszam <> '')) OR ( szamla_datum >= '2021-01-01' )) ", conn);
                    command.ExecuteNonQuery();
                }

                conn.Close();
            }
        }

        /// <summary>
        /// The deleted_trans = 0 test sits in the ON clause, so a flagged header counts whenever it
        /// has no non-deleted nav_invoices row. A header whose only nav_invoices rows have
        /// deleted_trans = 1 still counts, while one with any non-deleted row does not.
        /// </summary>
        public static int KuldendoSzamlakSzama(PostgresConnection pc) {
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                NpgsqlCommand command;
                if (pc.MainProgramName == "TH_Szamla")
                {
                    command = new NpgsqlCommand(@"SELECT count(*)
                        FROM szamla
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = szamla.kod) AND (nav_invoices.deleted_trans = 0) 
                       WHERE (nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)", conn);
                }
                else
                {
                    if (pc.MainProgramName == "Ber_Szamla")
                    {
                        command = new NpgsqlCommand(@"SELECT count(*)
                        FROM szamla
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = szamla.kod) AND (nav_invoices.deleted_trans = 0) 
                       WHERE (nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)", conn);
                    }
                    else
                    {
                        command = new NpgsqlCommand(@"SELECT count(*)
                        FROM raktar_mozgas_fej
                        LEFT JOIN nav_invoices ON (nav_invoices.fej_kod = raktar_mozgas_fej.kod) AND (nav_invoices.deleted_trans = 0) 
                       WHERE (nav_kuldendo > 0)
                         AND (nav_invoices.fej_kod is null)", conn);
                    }
                }
                int reviewSzamlaCount = int.Parse(command.ExecuteScalar().ToString());
                conn.Close();
                return reviewSzamlaCount;
            }
        }

        /// <summary>
        /// Uses the same query for every program. The result is the number of non-deleted
        /// nav_invoices rows for the header with status DONE, so any value above 0 means at least
        /// one such row exists.
        /// </summary>
        public static int NavFeldolgozasAllapot(PostgresConnection pc, int fej_kod) {
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                string qs = @"SELECT COUNT(*)
                        FROM nav_invoices
                       WHERE (fej_kod = :fej_kod)
                        AND (deleted_trans = 0)
                        AND (invoice_status = 'DONE')";
                var command = new NpgsqlCommand(qs, conn);
                command.Parameters.AddWithValue("fej_kod", fej_kod);
                int reviewSzamlaCount = int.Parse(command.ExecuteScalar().ToString());
                conn.Close();
                return reviewSzamlaCount;
            }
        }

        public static int NavKuldendoLekerdezes(PostgresConnection pc, int fej_kod) {

            // A header code of 0 returns 0 at once, without opening a connection.
            if (fej_kod == 0) {
                return 0;
            }

            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                string qs;
                // Same table choice as KuldendoSzamlakSzama: szamla for TH_Szamla and Ber_Szamla,
                // raktar_mozgas_fej otherwise.
                if (pc.MainProgramName == "TH_Szamla")
                {
                    qs = "SELECT nav_kuldendo FROM szamla WHERE (kod = :fej_kod)";
                }
                else
                {
                    if (pc.MainProgramName == "Ber_Szamla")
                    {
                        qs = "SELECT nav_kuldendo FROM szamla WHERE (kod = :fej_kod)";
                    }
                    else {
                        qs = "SELECT nav_kuldendo FROM raktar_mozgas_fej WHERE (kod = :fej_kod)";
                    }
                }
                
                var command = new NpgsqlCommand(qs, conn);
                command.Parameters.AddWithValue("fej_kod", fej_kod);
                int nav_kuldendo;
                // NULL comes back as DBNull and stringifies to "", and a missing row returns a null
                // scalar; both fall back to 0.
                if (!int.TryParse(command.ExecuteScalar()?.ToString(), out nav_kuldendo)) nav_kuldendo = 0;
                conn.Close();
                return nav_kuldendo;
            }
        }
    }
}
