/*
 * Creates a uniquely named PostgreSQL database through the postgres maintenance database, loads
 * the repository's schema script into it and drops it again on Dispose. Instance methods open a
 * new connection to that database for every call. The static ConnectionString and Scalar also
 * reach other servers, such as the central database the start tests query.
 */
using System;
using System.IO;
using Npgsql;

namespace OnlineSzamla.ProgramTests
{
    /// <summary>
    /// A fresh customer database made from db/schema.sql, owned by the prepared machine's
    /// onlineszamla user; dropped on Dispose.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        /// <summary>
        /// Local server and login that ProgramRunner writes into the program's ini and that every
        /// local connection string defaults to.
        /// </summary>
        public const string Host = "127.0.0.1", User = "onlineszamla", Password = "onlineszamla";
        public const int Port = 5432;
        public const string NavLogin = "navtechuser01", NavPassword = "NavTech#2026",
            NavSigningKey = "sk-7f3e-2a9b41c05de8f7TESTSIGNKEY", NavExchangeKey = "TestXchgKey16chr";

        /// <summary>
        /// For example "t_" plus 32 lowercase hex digits gives 34 characters. That fits
        /// PostgreSQL's 63-character identifier limit and needs no quoting, because it has no
        /// capitals.
        /// </summary>
        public string Name { get; } = "t_" + Guid.NewGuid().ToString("N");

        public TestDatabase()
        {
            using (var conn = new NpgsqlConnection(ConnectionString("postgres")))
            {
                conn.Open();
                new NpgsqlCommand($"CREATE DATABASE {Name}", conn).ExecuteNonQuery();
            }
            // The whole schema script is sent as one command to the new database, after the CREATE
            // connection is closed.
            Execute(File.ReadAllText(Path.Combine(RepoRoot, "db", "schema.sql")));
        }

        /// <summary>
        /// Walks up from the test binaries' folder to the first ancestor that holds
        /// OnlineSzamla.sln.
        /// </summary>
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "OnlineSzamla.sln"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>
        /// Pooling is off, so closing a connection ends its server session. DROP DATABASE is then
        /// not blocked by idle pooled sessions to this database.
        /// </summary>
        public static string ConnectionString(string database, string host = Host, int port = Port, string user = User, string password = Password)
            => new NpgsqlConnectionStringBuilder { Host = host, Port = port, Database = database, Username = user, Password = password, Pooling = false }.ToString();

        public int Execute(string sql, params (string name, object value)[] parameters)
        {
            using (var conn = new NpgsqlConnection(ConnectionString(Name)))
            {
                conn.Open();
                var cmd = new NpgsqlCommand(sql, conn);
                foreach (var p in parameters) cmd.Parameters.AddWithValue(p.name, p.value);
                return cmd.ExecuteNonQuery();
            }
        }

        public object Scalar(string sql, params (string name, object value)[] parameters) => Scalar(ConnectionString(Name), sql, parameters);

        /// <summary>
        /// Returns the first column of the first row. Parameters bind by name to the ":name"
        /// placeholders in the SQL.
        /// </summary>
        public static object Scalar(string connectionString, string sql, params (string name, object value)[] parameters)
        {
            using (var conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();
                var cmd = new NpgsqlCommand(sql, conn);
                foreach (var p in parameters) cmd.Parameters.AddWithValue(p.name, p.value);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>The KerRend owner row with the NAV replacement's technical user.</summary>
        public void AddKerRendOwner(string password = NavPassword)
        {
            // The tax number here is the one AssertStarts looks for in the central table; password
            // can be overridden to store different NAV credentials.
            Execute(@"INSERT INTO tulajdonos (nev1, iszam, telepules, utca, adoszam, nav_loginname, nav_password, nav_xmlkey1, nav_xmlkey2)
                      VALUES ('Teszt Kft.', '1234', 'Budapest', 'Fő utca 1.', '12345676-2-42', :login, :password, :key1, :key2)",
                ("login", NavLogin), ("password", password), ("key1", NavSigningKey), ("key2", NavExchangeKey));
        }

        public void Dispose()
        {
            using (var conn = new NpgsqlConnection(ConnectionString("postgres")))
            {
                conn.Open();
                // IF EXISTS keeps Dispose from failing if the database is already gone.
                new NpgsqlCommand($"DROP DATABASE IF EXISTS {Name}", conn).ExecuteNonQuery();
            }
        }
    }
}
