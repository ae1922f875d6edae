/*
 * Reads the NAV settings from the first row of a settings table: the invoice environment,
 * AfaHatar, KezdoDatum and RepeatTimer. The table depends on the calling program. All values are
 * set once in the constructor. If no row comes back, every property keeps its default value.
 */
using Soltetor.OnlineSzamla.Communication;
using Soltetor.Utils;
using Npgsql;
using System;
using System.Linq;

namespace Soltetor.OnlineSzamla.Data
{
    public class NavParameter
    {
        public InvoiceEnvironment InvoiceEnvironment { get; }

        public int AfaHatar { get; }

        public int RepeatTimer { get; }

        public DateTime KezdoDatum { get; }

        public NavParameter(PostgresConnection pc)
        {
            using (NpgsqlConnection pgc = new NpgsqlConnection(pc.GetConnectionString()))
            {
                pgc.Open();
                string strsql = "select nav_invoice_environment, nav_afa_hatar,\r\n";
                strsql += "                             nav_kezdo_datum, nav_repeat_timer";
                // Only "KerRend" reads tulajdonos. Any other name, null included, reads vallalat.
                if (pc.MainProgramName=="KerRend")
                {
                    strsql += " from tulajdonos";
                }
                else
                {
                    strsql += " from vallalat";
                }
                strsql += " limit 1";
                NpgsqlCommand sql = new NpgsqlCommand(strsql, pgc);

                using (NpgsqlDataReader sqlDataReader = sql.ExecuteReader())
                {
                    if (sqlDataReader.Read())
                    {
                        // Each value goes through ToString and a parse. A NULL column becomes "",
                        // so int.Parse or DateTime.Parse throws FormatException. DateTime.Parse
                        // uses the current culture.
                        InvoiceEnvironment = (InvoiceEnvironment)int.Parse(sqlDataReader["NAV_INVOICE_ENVIRONMENT"].ToString());
                        AfaHatar = int.Parse(sqlDataReader["NAV_AFA_HATAR"].ToString());
                        KezdoDatum = DateTime.Parse(sqlDataReader["NAV_KEZDO_DATUM"].ToString());
                        RepeatTimer = int.Parse(sqlDataReader["NAV_REPEAT_TIMER"].ToString());
                        // A stored 0 is treated as unset and replaced by 300.
                        if (RepeatTimer==0)
                        {
                            RepeatTimer = 300;
                        }
                    }
                }

                pgc.Close();
            }
        }


    }
}
