/*
 * Reads the NAV settings once, in the constructor, and exposes them as get-only properties. The
 * row comes from tulajdonos when the main program is KerRend and from vallalat otherwise. If the
 * table has no row, every property keeps its default: zero, the zero enum value or
 * DateTime.MinValue.
 */
using Soltetor.OnlineSzamla.Communication.Base;
using Soltetor.Utils;
using Npgsql;
using System;

namespace Soltetor.OnlineSzamla.Data.Base
{
    public class NavParameter
    {
        public InvoiceEnvironment InvoiceEnvironment { get; }

        public int AfaHatar { get; }
        
        public int RepeatTimer { get; }

        public DateTime KezdoDatum { get; }

        public NavParameter(PostgresConnection pc)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                string qs = @"select nav_invoice_environment, nav_afa_hatar,
                             nav_kezdo_datum, nav_repeat_timer";
                // LIMIT 1 has no ORDER BY, so if the table holds several rows, the database
                // decides which one supplies the settings.
                if (pc.MainProgramName == "KerRend"){ qs += " from tulajdonos";} else { qs += " from vallalat";} 
                qs += " limit 1";
                NpgsqlCommand command = new NpgsqlCommand(qs, conn);

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Each column is parsed again from its string form, so a NULL setting
                        // becomes an empty string and the constructor throws FormatException.
                        InvoiceEnvironment = (InvoiceEnvironment)int.Parse(reader["NAV_INVOICE_ENVIRONMENT"].ToString());
                        AfaHatar = int.Parse(reader["NAV_AFA_HATAR"].ToString());
                        KezdoDatum = DateTime.Parse(reader["NAV_KEZDO_DATUM"].ToString());
                        RepeatTimer = int.Parse(reader["NAV_REPEAT_TIMER"].ToString());
                        // A stored 0 is replaced by 300 seconds. Any other value, including a
                        // negative one, is kept as read.
                        if (RepeatTimer == 0)
                        {
                            RepeatTimer = 300;
                        }
                    }
                }
                conn.Close();
            }
        }
    }
}
