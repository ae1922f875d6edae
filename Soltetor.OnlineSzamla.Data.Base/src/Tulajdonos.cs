/*
 * Loads one owner or company record from PostgreSQL into get-only properties, all filled once
 * inside the constructor. The constructor opens its own connection from pc and picks a query by
 * comparing pc.MainProgramName with "KerRend", "TH_Szamla" or "Ber_Szamla". KerRend reads the
 * tulajdonos table, while the other two read vallalat and fill the missing fields with fixed
 * values. Tax numbers are then cut into three parts at fixed offsets. If the name matches none of
 * the three, or the query returns no row, every string stays null and every int stays 0.
 */
using Soltetor.Utils;
using Npgsql;

namespace Soltetor.OnlineSzamla.Data.Base
{
    public class Tulajdonos
    {
        /// <summary>
        /// These properties have no setters, so their values can only be assigned inside the
        /// constructor below.
        /// </summary>
        public string TulajdonosNev1 { get; }
        public string TulajdonosIszam { get; }
        public string TulajdonosTelepules { get; }
        public string TulajdonosUtca { get; }
        public string TulajdonosTelefon { get; }
        public string TulajdonosBankszamla { get; }
        public string TulajdonosAdoszam { get; }
        /// <summary>
        /// The three numbered parts hold the eight-character base, the one-character middle and the
        /// two-character tail of TulajdonosAdoszam; they stay null whenever the length test fails.
        /// </summary>
        public string TulajdonosAdoszam1 { get; }
        public string TulajdonosAdoszam2 { get; }
        public string TulajdonosAdoszam3 { get; }
        public string TulajdonosAdoszamCsoportos { get; }
        public string TulajdonosAdoszamCsoportos1 { get; }
        public string TulajdonosAdoszamCsoportos2 { get; }
        public string TulajdonosAdoszamCsoportos3 { get; }
        public string TulajdonosAktivaltVerzio { get; }
        /// <summary>
        /// Integer flags parsed from the KerRend row; both vallalat branches set the first three to
        /// constants and never assign kisadozo, which stays 0 there.
        /// </summary>
        public int TulajdonosElesitett { get; }
        public int TulajdonosAlanyi_adomentes { get; }
        public string NavLoginName { get; }
        public string NavPassword { get; }
        public string NavXMLKey1 { get; }
        public string NavXMLKey2 { get; }
        public string KozossegiAdoszam { get; }
        public int szvt_tv_szerinti_telj { get; }
        public int kisadozo { get; }
        /// <summary>
        /// No exception is caught here, so a failed connection, query or parse propagates to the
        /// caller.
        /// </summary>
        public Tulajdonos(PostgresConnection pc)
        {                       
            using (var conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                // These are separate if statements rather than else-if, but since MainProgramName
                // can equal only one literal, at most one branch runs.
                if (pc.MainProgramName == "KerRend")
                {
                    // The bank account is not a tulajdonos column: the subquery takes a HUF row
                    // with tipus 2 from penzeszkoz_nevek, ordered by alapertelmezett descending,
                    // and yields NULL, read below as an empty string, when none matches.
                    NpgsqlCommand comm = new NpgsqlCommand(@"SELECT nev1, iszam, telepules, utca, telefon, adoszam, 
                              aktivalt_verzio, elesitett, adoszam_eu, adoszam_csoportos, kisadozo,
                             nav_loginname, nav_password, nav_xmlkey1, nav_xmlkey2, alanyi_adomentes, szvt_tv_szerinti_telj,
                             (SELECT bank_szamlaszam FROM penzeszkoz_nevek WHERE deviza_nev = 'HUF' AND tipus = 2 ORDER BY alapertelmezett DESC LIMIT 1) as bank_szamlaszam
                         FROM tulajdonos
                        LIMIT 1", conn);

                    using (var reader = comm.ExecuteReader())
                    {
                        // Because of LIMIT 1 the body runs at most once; on an empty table no
                        // property is assigned.
                        while (reader.Read())
                        {
                            TulajdonosNev1 = reader["nev1"].ToString();
                            TulajdonosIszam = reader["iszam"].ToString();
                            TulajdonosTelepules = reader["telepules"].ToString();
                            TulajdonosUtca = reader["utca"].ToString();
                            TulajdonosTelefon = reader["telefon"].ToString();
                            TulajdonosBankszamla = reader["bank_szamlaszam"].ToString().Trim();
                            // Trimmed before the length test so that surrounding spaces don't stop
                            // a 13-character value from matching.
                            TulajdonosAdoszam = reader["adoszam"].ToString().Trim();
                            
                            // The 13-character form is read with dashes at indices 8 and 10:
                            // "12345678-1-23" gives "12345678", "1" and "23". Any other length
                            // leaves the three parts null.
                            if (TulajdonosAdoszam.Length == 13)
                            {
                                TulajdonosAdoszam1 = TulajdonosAdoszam.Substring(0, 8);
                                TulajdonosAdoszam2 = TulajdonosAdoszam.Substring(9, 1);
                                TulajdonosAdoszam3 = TulajdonosAdoszam.Substring(11, 2);
                            }

                            // Unlike adoszam this value is not trimmed, so any spaces count toward
                            // the length of 13; on a mismatch the parts become empty strings
                            // rather than null.
                            TulajdonosAdoszamCsoportos = reader["adoszam_csoportos"].ToString();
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

                            KozossegiAdoszam = reader["adoszam_eu"].ToString();
                            NavLoginName = reader["nav_loginname"].ToString();
                            NavPassword = reader["nav_password"].ToString();
                            NavXMLKey1 = reader["nav_xmlkey1"].ToString();
                            NavXMLKey2 = reader["nav_xmlkey2"].ToString();                            
                            TulajdonosAktivaltVerzio = reader["aktivalt_verzio"].ToString();
                            // A NULL column reads as an empty string, which int.Parse rejects with
                            // a FormatException, so all four flag columns must hold numbers for
                            // construction to succeed.
                            TulajdonosElesitett = int.Parse(reader["elesitett"].ToString());
                            TulajdonosAlanyi_adomentes = int.Parse(reader["alanyi_adomentes"].ToString());
                            szvt_tv_szerinti_telj = int.Parse(reader["szvt_tv_szerinti_telj"].ToString());
                            kisadozo = int.Parse(reader["kisadozo"].ToString());
                        }
                    }
                }

                if (pc.MainProgramName == "TH_Szamla")
                {
                    NpgsqlCommand comm = new NpgsqlCommand(@"SELECT va_nev as nev1,va_varos as telepules, va_cim as utca, va_tel as telefon, va_adosz as adoszam, 
                              aktivalt_verzio, va_banksz,
                             nav_loginname, nav_password, nav_xmlkey1, nav_xmlkey2
                         FROM vallalat
                        LIMIT 1", conn);

                    using (var reader = comm.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            TulajdonosNev1 = reader["nev1"].ToString();
                            // va_varos holds postal code and town in one string: the first four
                            // characters become the code, and everything from index 5 becomes the
                            // town, skipping the single character between them. "1234 Town" gives
                            // "1234" and "Town"; a value shorter than five characters throws
                            // ArgumentOutOfRangeException.
                            TulajdonosIszam = reader["telepules"].ToString().Substring(0,4); 
                            TulajdonosTelepules = reader["telepules"].ToString().Substring(5); 
                            TulajdonosUtca = reader["utca"].ToString();
                            TulajdonosTelefon = reader["telefon"].ToString();
                            TulajdonosBankszamla = reader["va_banksz"].ToString().Trim();
                            // Not trimmed here, so the length test below sees any surrounding
                            // spaces.
                            TulajdonosAdoszam = reader["adoszam"].ToString();

                            // This branch reads the number undashed, 11 characters long:
                            // "12345678123" gives "12345678", "1" and "23". For any other length
                            // the parts stay null.
                            if (TulajdonosAdoszam.Length == 11)
                            {
                                TulajdonosAdoszam1 = TulajdonosAdoszam.Substring(0, 8);
                                TulajdonosAdoszam2 = TulajdonosAdoszam.Substring(8, 1);
                                TulajdonosAdoszam3 = TulajdonosAdoszam.Substring(9, 2);
                            }

                            // The vallalat query reads no group or EU tax number, so these are set
                            // to empty strings rather than left null.
                            TulajdonosAdoszamCsoportos = "";
                            TulajdonosAdoszamCsoportos1 = "";
                            TulajdonosAdoszamCsoportos2 = "";
                            TulajdonosAdoszamCsoportos3 = "";

                            KozossegiAdoszam = "";
                            NavLoginName = reader["nav_loginname"].ToString();
                            NavPassword = reader["nav_password"].ToString();
                            NavXMLKey1 = reader["nav_xmlkey1"].ToString();
                            NavXMLKey2 = reader["nav_xmlkey2"].ToString();
                            TulajdonosAktivaltVerzio = reader["aktivalt_verzio"].ToString();
                            // Fixed values take the place of the KerRend flag columns.
                            TulajdonosElesitett = 1;
                            TulajdonosAlanyi_adomentes = 0;
                            szvt_tv_szerinti_telj = 0;
                        }
                    }
                }

                if (pc.MainProgramName == "Ber_Szamla")
                {
                    // telefon and aktivalt_verzio are selected as empty literals, so
                    // TulajdonosTelefon and TulajdonosAktivaltVerzio are always empty in this
                    // branch.
                    NpgsqlCommand comm = new NpgsqlCommand(@"SELECT va_nev as nev1, va_varos as telepules, va_cim as utca, '' as telefon, va_adosz as adoszam, 
                              '' as aktivalt_verzio, va_banksz, 
                             nav_loginname, nav_password, nav_xmlkey1, nav_xmlkey2
                         FROM vallalat
                        LIMIT 1", conn);

                    using (var reader = comm.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            TulajdonosNev1 = reader["nev1"].ToString();
                            // Same split as in the TH_Szamla branch: first four characters as
                            // code, the rest from index 5 as town, throwing on values shorter than
                            // five characters.
                            TulajdonosIszam = reader["telepules"].ToString().Substring(0,4); 
                            TulajdonosTelepules = reader["telepules"].ToString().Substring(5); 
                           
                            TulajdonosUtca = reader["utca"].ToString();
                            TulajdonosTelefon = reader["telefon"].ToString();
                            TulajdonosBankszamla = reader["va_banksz"].ToString().Trim();
                            TulajdonosAdoszam = reader["adoszam"].ToString();

                            // Unlike the TH_Szamla branch, these offsets read the dashed
                            // 13-character form. For any other length the parts stay null.
                            if (TulajdonosAdoszam.Length == 13)
                            {
                                TulajdonosAdoszam1 = TulajdonosAdoszam.Substring(0, 8);
                                TulajdonosAdoszam2 = TulajdonosAdoszam.Substring(9, 1);
                                TulajdonosAdoszam3 = TulajdonosAdoszam.Substring(11, 2);
                            }

                            TulajdonosAdoszamCsoportos = "";
                            TulajdonosAdoszamCsoportos1 = "";
                            TulajdonosAdoszamCsoportos2 = "";
                            TulajdonosAdoszamCsoportos3 = "";

                            KozossegiAdoszam = "";
                            NavLoginName = reader["nav_loginname"].ToString();
                            NavPassword = reader["nav_password"].ToString();
                            NavXMLKey1 = reader["nav_xmlkey1"].ToString();
                            NavXMLKey2 = reader["nav_xmlkey2"].ToString();
                            TulajdonosAktivaltVerzio = reader["aktivalt_verzio"].ToString();
                            // As in the TH_Szamla branch, the flags are constants and kisadozo
                            // stays 0.
                            TulajdonosElesitett = 1;
                            TulajdonosAlanyi_adomentes = 0;
                            szvt_tv_szerinti_telj = 0;
                        }
                    }
                }
                conn.Close();
            }

        }
    }
}
