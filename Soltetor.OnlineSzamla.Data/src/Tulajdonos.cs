/*
 * Loads the issuing company's name, address, tax numbers and NAV credentials from one database
 * row. The table and columns depend on pc.MainProgramName: "KerRend" reads tulajdonos, while
 * "TH_Szamla" and "Ber_Szamla" read vallalat through column aliases. For any other name every
 * string property stays null and TulajdonosElesitett stays 0. ExchangeToken and TaxPayerManager
 * use an instance to fill request user headers, and ExchangeToken also takes NavXMLKey2 from it.
 */
using Soltetor.Utils;
using Npgsql;
using System;

namespace Soltetor.OnlineSzamla.Data
{
    public class Tulajdonos
    {
        public string TulajdonosNev1 { get; }
        /// <summary>
        /// In the KerRend branch this comes from the iszam column. In the vallalat branches it is
        /// the first four characters of va_varos.
        /// </summary>
        public string TulajdonosIszam { get; }
        public string TulajdonosTelepules { get; }
        public string TulajdonosUtca { get; }
        public string TulajdonosTelefon { get; }
        public string TulajdonosAdoszam { get; }
        /// <summary>
        /// These three parts exist only for a 13-character tax number. For "12345678-1-42" they are
        /// "12345678", "1" and "42". The characters at positions 8 and 10 are skipped without being
        /// checked.
        /// </summary>
        public string TulajdonosAdoszam1 { get; }
        public string TulajdonosAdoszam2 { get; }
        public string TulajdonosAdoszam3 { get; }
        /// <summary>
        /// Only the KerRend branch reads a group tax number. The other branches set it and its
        /// parts to "".
        /// </summary>
        public string TulajdonosAdoszamCsoportos { get; }
        public string TulajdonosAdoszamCsoportos1 { get; }
        public string TulajdonosAdoszamCsoportos2 { get; }
        public string TulajdonosAdoszamCsoportos3 { get; }
        public string TulajdonosAktivaltVerzio { get; }
        /// <summary>
        /// The KerRend branch reads this from the elesitett column. Both vallalat branches set it
        /// to 1.
        /// </summary>
        public int    TulajdonosElesitett { get; }
        public string NavLoginName { get; }
        public string NavPassword { get; }
        public string NavXMLKey1 { get; }
        public string NavXMLKey2 { get; }
        public String KozossegiAdoszam { get; }

        /// <summary>
        /// The three program-name checks are separate ifs, but their names differ, so at most one
        /// branch runs. Each query has LIMIT 1, so its while loop reads at most one row. With no
        /// row, the properties keep their defaults.
        /// </summary>
        public Tulajdonos(PostgresConnection pc)
        {
            using (NpgsqlConnection pgc = new NpgsqlConnection(pc.GetConnectionString()))
            {
                pgc.Open();
                if (pc.MainProgramName == "KerRend")
                {
                    NpgsqlCommand sql = new NpgsqlCommand(@"SELECT nev1, iszam, telepules, utca, telefon, adoszam, 
                              aktivalt_verzio, elesitett, adoszam_eu, adoszam_csoportos,
                             nav_loginname, nav_password, nav_xmlkey1, nav_xmlkey2
                         FROM tulajdonos
                        LIMIT 1", pgc);

                    using (NpgsqlDataReader sqlDataReader = sql.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            TulajdonosNev1 = sqlDataReader["nev1"].ToString();
                            TulajdonosIszam = sqlDataReader["iszam"].ToString();
                            TulajdonosTelepules = sqlDataReader["telepules"].ToString();
                            TulajdonosUtca = sqlDataReader["utca"].ToString();
                            TulajdonosTelefon = sqlDataReader["telefon"].ToString();
                            TulajdonosAdoszam = sqlDataReader["adoszam"].ToString();
                            // Uses the same 13-character split as the other branches; the parts
                            // stay null for any other length.
                            if (TulajdonosAdoszam.Length == 13)
                            {
                                TulajdonosAdoszam1 = TulajdonosAdoszam.Substring(0, 8);
                                TulajdonosAdoszam2 = TulajdonosAdoszam.Substring(9, 1);
                                TulajdonosAdoszam3 = TulajdonosAdoszam.Substring(11, 2);
                            }
                            TulajdonosAdoszamCsoportos = sqlDataReader["adoszam_csoportos"].ToString();
                            // For any other length the group parts become "", unlike the plain
                            // tax-number parts, which stay null.
                            if (TulajdonosAdoszamCsoportos.Length == 13)
                            {
                                TulajdonosAdoszamCsoportos1 = TulajdonosAdoszamCsoportos.Substring(0, 8);
                                TulajdonosAdoszamCsoportos2 = TulajdonosAdoszamCsoportos.Substring(9, 1);
                                TulajdonosAdoszamCsoportos3 = TulajdonosAdoszamCsoportos.Substring(11, 2);
                            }
                            else
                            {
                                TulajdonosAdoszamCsoportos1 = "";
                                TulajdonosAdoszamCsoportos2 = "";
                                TulajdonosAdoszamCsoportos3 = "";
                            }

                            // The EU tax number is read only in this branch; the vallalat branches
                            // set it to "".
                            KozossegiAdoszam = sqlDataReader["adoszam_eu"].ToString();

                            NavLoginName = sqlDataReader["nav_loginname"].ToString();
                            NavPassword = sqlDataReader["nav_password"].ToString();
                            NavXMLKey1 = sqlDataReader["nav_xmlkey1"].ToString();
                            NavXMLKey2 = sqlDataReader["nav_xmlkey2"].ToString();

                            TulajdonosAktivaltVerzio = sqlDataReader["aktivalt_verzio"].ToString();
                            // A NULL elesitett becomes "", so int.Parse throws FormatException and
                            // the constructor fails.
                            TulajdonosElesitett = int.Parse(sqlDataReader["elesitett"].ToString());
                        }
                    }
                }
                // The aliases rename vallalat columns to the names the KerRend branch uses, so the
                // reads below use the same keys.
                if (pc.MainProgramName=="TH_Szamla")
                {
                    NpgsqlCommand sql = new NpgsqlCommand(@"SELECT va_nev as nev1,va_varos as telepules, va_cim as utca, va_tel as telefon, va_adosz as adoszam, 
                              aktivalt_verzio, 
                             nav_loginname, nav_password, nav_xmlkey1, nav_xmlkey2
                         FROM vallalat
                        LIMIT 1", pgc);

                    using (NpgsqlDataReader sqlDataReader = sql.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            this.TulajdonosNev1 = sqlDataReader["nev1"].ToString();
                            // va_varos is split: characters 0 to 3 go to TulajdonosIszam, and
                            // everything after position 4 goes to TulajdonosTelepules. For
                            // example, "1234 Town" gives "1234" and "Town". A value shorter than 5
                            // characters makes Substring(5) throw ArgumentOutOfRangeException.
                            this.TulajdonosIszam = sqlDataReader["telepules"].ToString().Substring(0,4);
                            this.TulajdonosTelepules = sqlDataReader["telepules"].ToString().Substring(5);
                            this.TulajdonosUtca = sqlDataReader["utca"].ToString();
                            this.TulajdonosTelefon = sqlDataReader["telefon"].ToString();
                            this.TulajdonosAdoszam = sqlDataReader["adoszam"].ToString();
                            // As in the KerRend branch, only a 13-character tax number is split;
                            // for any other length the parts stay null.
                            if (TulajdonosAdoszam.Length == 13)
                            {
                                this.TulajdonosAdoszam1 = TulajdonosAdoszam.Substring(0, 8);
                                this.TulajdonosAdoszam2 = TulajdonosAdoszam.Substring(9, 1);
                                this.TulajdonosAdoszam3 = TulajdonosAdoszam.Substring(11, 2);
                            }
                            this.TulajdonosAdoszamCsoportos = "";
                            this.TulajdonosAdoszamCsoportos1 = "";
                            this.TulajdonosAdoszamCsoportos2 = "";
                            this.TulajdonosAdoszamCsoportos3 = "";
                            this.KozossegiAdoszam = "";
                            this.NavLoginName    = sqlDataReader["nav_loginname"].ToString();
                            this.NavPassword     = sqlDataReader["nav_password"].ToString();
                            this.NavXMLKey1      = sqlDataReader["nav_xmlkey1"].ToString();
                            this.NavXMLKey2      = sqlDataReader["nav_xmlkey2"].ToString();
                            this.TulajdonosAktivaltVerzio = sqlDataReader["aktivalt_verzio"].ToString();
                            this.TulajdonosElesitett      = 1;
                        }
                    }
                }

                if (pc.MainProgramName == "Ber_Szamla")
                {
                    // This query is the same as the TH_Szamla one, except that telefon and
                    // aktivalt_verzio are empty literals. Those two properties therefore always
                    // end up "".
                    NpgsqlCommand sql = new NpgsqlCommand(@"SELECT va_nev as nev1, va_varos as telepules, va_cim as utca, '' as telefon, va_adosz as adoszam, 
                              '' as aktivalt_verzio, 
                             nav_loginname, nav_password, nav_xmlkey1, nav_xmlkey2
                         FROM vallalat
                        LIMIT 1", pgc);

                    using (NpgsqlDataReader sqlDataReader = sql.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            this.TulajdonosNev1 = sqlDataReader["nev1"].ToString();
                            // Same va_varos split as the TH_Szamla branch, with the same
                            // five-character minimum.
                            this.TulajdonosIszam = sqlDataReader["telepules"].ToString().Substring(0, 4);
                            this.TulajdonosTelepules = sqlDataReader["telepules"].ToString().Substring(5);
                            this.TulajdonosUtca = sqlDataReader["utca"].ToString();
                            this.TulajdonosTelefon = sqlDataReader["telefon"].ToString();
                            this.TulajdonosAdoszam = sqlDataReader["adoszam"].ToString();
                            if (TulajdonosAdoszam.Length == 13)
                            {
                                this.TulajdonosAdoszam1 = TulajdonosAdoszam.Substring(0, 8);
                                this.TulajdonosAdoszam2 = TulajdonosAdoszam.Substring(9, 1);
                                this.TulajdonosAdoszam3 = TulajdonosAdoszam.Substring(11, 2);
                            }
                            this.TulajdonosAdoszamCsoportos = "";
                            this.TulajdonosAdoszamCsoportos1 = "";
                            this.TulajdonosAdoszamCsoportos2 = "";
                            this.TulajdonosAdoszamCsoportos3 = "";
                            this.KozossegiAdoszam = "";
                            this.NavLoginName = sqlDataReader["nav_loginname"].ToString();
                            this.NavPassword  = sqlDataReader["nav_password"].ToString();
                            this.NavXMLKey1   = sqlDataReader["nav_xmlkey1"].ToString();
                            this.NavXMLKey2   = sqlDataReader["nav_xmlkey2"].ToString();
                            this.TulajdonosAktivaltVerzio = sqlDataReader["aktivalt_verzio"].ToString();
                            this.TulajdonosElesitett = 1;
                        }
                    }
                }

                pgc.Close();
            }
        }
    }
}
