/*
 * Builds an Npgsql connection string from values the caller passes in, with pooling turned off. It
 * gives the same kind of string as PostgresConnection.GetConnectionString, but it does not read an
 * ini file.
 */
namespace Soltetor.Utils {

    using Npgsql;

    public class PostgresHelper {

        /// <summary>
        /// Postgre sql kapcsolati string
        /// </summary>
        public static string GetConnectionString(string host, int port, string database, string username, string password) {
            NpgsqlConnectionStringBuilder connectionStrBuilder = new NpgsqlConnectionStringBuilder();
            connectionStrBuilder.Host = host;
            connectionStrBuilder.Port = port;
            connectionStrBuilder.Database = database;
            connectionStrBuilder.Username = username;
            connectionStrBuilder.Password = password;
            connectionStrBuilder.Pooling = false;

            return connectionStrBuilder.ToString();
        }
    }
}
