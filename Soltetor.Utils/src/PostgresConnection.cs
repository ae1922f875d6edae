/*
 * Reads PostgreSQL connection settings from the [DataBase] section of an ini file and turns them
 * into an Npgsql connection string. The constructor does the reading. It chooses the ini path
 * either from the first command-line argument or from which program executable sits next to this
 * one. A missing Host, Database, User or Password key becomes an empty string.
 */
namespace Soltetor.Utils {

    using System;
    using System.IO;
    using Npgsql;

    public class PostgresConnection {
        public string Host {
            get;
            private set;
        }

        public int Port {
            get;
            private set;
        }

        public string Database {
            get;
            private set;
        }

        public string Username {
            get;
            private set;
        }

        public string Password {
            get;
            private set;
        }

        /// <summary>
        /// This is set only when no command-line argument is given. It stays null when the path
        /// comes from an argument.
        /// </summary>
        public string MainProgramName;

        public PostgresConnection() {
            // IniFile reads the file in its constructor, so a missing ini file makes this
            // constructor throw.
            IniFile iFile = new IniFile(GetIniFilePath());
            Host = iFile.ReadString("DataBase", "Host");
            // A missing Port key gives 5432. A key that is present but not a whole number makes
            // int.Parse throw a FormatException.
            Port = int.Parse(iFile.ReadString("DataBase", "Port", "5432"));
            if (this.Port == 0) {
                this.Port = 5432;
            }

            Database = iFile.ReadString("DataBase", "Database");
            Username = iFile.ReadString("DataBase", "User");
            Password = iFile.ReadString("DataBase", "Password");
        }

        /// <summary>
        /// Postgre sql kapcsolati string
        /// </summary>
        public string GetConnectionString() {
            NpgsqlConnectionStringBuilder connectionStrBuilder = new NpgsqlConnectionStringBuilder();
            connectionStrBuilder.Host = this.Host;
            connectionStrBuilder.Port = Port;
            connectionStrBuilder.Database = this.Database;
            connectionStrBuilder.Username = this.Username;
            connectionStrBuilder.Password = this.Password;
            // With pooling off, each open creates a new physical server connection, and each close
            // ends it.
            connectionStrBuilder.Pooling = false;

            return connectionStrBuilder.ToString();
        }

        /// <summary>
        /// Visszaad egy string-et ami lehet egy teljesitett parameter
        /// vagy a ferdeter vegefele van egy ber_szamla vagy kerend alkonvvt vagy th_szamla teljes filenevvel
        /// pl:  D:\Lokalis\Ber_Szamla.exe
        /// A fentibol  az az ini file amit keres az: "D:\Lokalis\Ber_Szamla.ini"
        /// </summary>
        private string GetIniFilePath() {
            string[] args = Environment.GetCommandLineArgs();

            // args[0] is the executable path, so args[1] is the first real argument. That argument
            // is used as the ini path without any checks.
            if (args.Length > 1) {
                return args[1];
            } else {
                // The checks run in order: if ber_szamla.exe is found, the TH_Szamla check is
                // never reached. If neither file exists, the program is treated as KerRend.
                if (File.Exists($"{Directories.ExecutableDirectory}/ber_szamla.exe")) {
                    MainProgramName = "Ber_Szamla";
                } else if (File.Exists($"{Directories.ExecutableDirectory}/th_szamla.exe")) {
                    MainProgramName = "TH_Szamla";
                } else {
                    MainProgramName = "KerRend";
                }

                if (MainProgramName == "KerRend") {
                    if (File.Exists($"{Directories.ExecutableDirectory}/KerRend.exe")) {
                        // The C# literal "\\\\" is two backslashes, so any doubled separator
                        // becomes a single one.
                        string exeDir = Directories.ExecutableDirectory.Replace("\\\\", "\\");
                        string lAppDir = Environment.GetEnvironmentVariable("LocalAppData").Replace("\\\\", "\\");
                        // For exeDir D:\Lokalis this gives
                        // %LocalAppData%\Soltetor\KerRend2007\D_Lokalis_\KerRend.ini: the colon
                        // is removed, backslashes become underscores, and one underscore is
                        // appended.
                        return lAppDir + @"\Soltetor\KerRend2007\" + exeDir.Replace(":", "").Replace("\\", "_") + "_" + @"\KerRend.ini";
                    } else {
                        // If KerRend.exe is not beside this executable, KerRend.ini is read from
                        // the executable's own folder.
                        return $"{Directories.ExecutableDirectory}/KerRend.ini";
                    }
                } else if (MainProgramName == "Ber_Szamla") {
                    return $"{Directories.ExecutableDirectory}/Ber_Szamla.ini";
                } else if (MainProgramName == "TH_Szamla") {
                    return $"{Directories.ExecutableDirectory}/TH_Szamla.ini";
                } else {
                    return "";
                }
            }
        }
    }
}
