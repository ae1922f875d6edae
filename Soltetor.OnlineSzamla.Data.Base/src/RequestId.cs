/*
 * Draws the next value of the nav_request_id_seq sequence from the customer database at
 * construction and keeps it as text. nextval gives each call a distinct value, across sessions
 * too.
 */
using Soltetor.Utils;
using Npgsql;

namespace Soltetor.OnlineSzamla.Data.Base
{
    public class RequestId
    {
        public string Value { get; }

        public RequestId(PostgresConnection pc)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                NpgsqlCommand command = new NpgsqlCommand("select nextval('nav_request_id_seq')", conn);
                Value = command.ExecuteScalar().ToString();
                conn.Close();
            }

        }
    }
}
