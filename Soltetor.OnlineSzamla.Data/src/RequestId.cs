/*
 * Draws a request id from the sequence nav_request_id_seq. Each construction calls nextval once on
 * its own connection, uses up one value and keeps it as a string.
 */
using Soltetor.Utils;
using Npgsql;

namespace Soltetor.OnlineSzamla.Data
{
    public class RequestId
    {
        public string Value { get; }

        public RequestId(PostgresConnection pc)
        {
            using (NpgsqlConnection pgc = new NpgsqlConnection(pc.GetConnectionString()))
            {
                pgc.Open();
                NpgsqlCommand sql = new NpgsqlCommand("select nextval('nav_request_id_seq')", pgc);
                this.Value = sql.ExecuteScalar().ToString();
                pgc.Close();
            }
        }
    }
}
