/*
 * Builds the invoice XML file for one invoice header stored in PostgreSQL, and works out whether
 * the submission is a CREATE, STORNO or MODIFY. Every query branches on
 * PostgresConnection.MainProgramName. "TH_Szamla" and "Ber_Szamla" read the szamla and tetel
 * tables, aliasing their columns and filling gaps with constants to match the column names of the
 * default raktar_mozgas_fej / raktar_mozgas queries, so that the rest of the code reads one column
 * set. SzamlaXMLGeneralasa drives the process. It reads the header row, builds supplier and
 * customer data, walks the chain of earlier invoices through foszamla_kereso,
 * elozmenyszamla_kereso and bekuldott_bizonylatok, adds lines, product-fee data and VAT summaries,
 * and then serializes the result. The helpers open their own connections because the caller still
 * has a reader open on its connection while they run.
 */
using Soltetor.OnlineSzamla.Data.Base;
using Soltetor.Utils;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Soltetor.Crypto;
using static Soltetor.Utils.SQLExecuteFunctions;

namespace Soltetor.OnlineSzamla.Data.V3
{
    /// <summary>
    /// Holds only static methods and no fields, so nothing is shared between calls. Every database
    /// call builds a fresh connection from the PostgresConnection passed in.
    /// </summary>
    public class FendalorData
    {
        /// <summary>
        /// Maps a payment-method code to PaymentMethodType. It returns OTHER when no row matches
        /// the code, or when the default schema's flag columns match none of the tested
        /// combinations. For TH_Szamla and Ber_Szamla, a name that is found but not listed maps to
        /// TRANSFER rather than OTHER. Outside TH_Szamla the code string must be numeric, because
        /// Int32.Parse throws FormatException on anything else before the query runs.
        /// </summary>
        public static PaymentMethodType FizetesmodFajta(PostgresConnection pc, string fizmod_kod)
        {
            // Each call opens its own connection; the using block closes it on every path,
            // including the early returns made while the reader is still open.
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                NpgsqlCommand cmd;
                // MainProgramName selects the schema. Any value other than TH_Szamla or
                // Ber_Szamla, KerRend included, falls to the default branch that reads the
                // fizetesmod table.
                if (pc.MainProgramName == "TH_Szamla")
                {
                    // TH_Szamla keeps payment methods in the shared altkod table under a fixed
                    // t_elotag value. The name is compared by exact, case-sensitive equality, so a
                    // stored name with different casing or extra spaces falls through to the
                    // TRANSFER default below.
                    cmd = new NpgsqlCommand(@"SELECT t_nev as nev FROM altkod WHERE t_elotag = '6' AND t_kod = :kod LIMIT 1", conn);
                    cmd.Parameters.AddWithValue("kod", fizmod_kod);
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (reader["nev"].ToString() == "bankkártyás befizetés") return PaymentMethodType.CARD;
                            if (reader["nev"].ToString() == "átutalás" || reader["nev"].ToString() == "csekk") return PaymentMethodType.TRANSFER;
                            if (reader["nev"].ToString() == "készpénz" || reader["nev"].ToString() == "pénztári befizetés" || reader["nev"].ToString() == "Pénzbeszedő") return PaymentMethodType.CASH;
                            // Any other name read from the row is reported as TRANSFER.
                            return PaymentMethodType.TRANSFER;
                        }
                    }
                }
                else if (pc.MainProgramName == "Ber_Szamla")
                {
                    // Ber_Szamla keys fizetesmodtorzs by an integer, so the code string is parsed
                    // first. Its names are capitalised differently from the TH_Szamla list and are
                    // therefore matched by a separate set of comparisons.
                    cmd = new NpgsqlCommand(@"SELECT fizetesmod as nev FROM fizetesmodtorzs WHERE kod = :kod LIMIT 1", conn);
                    cmd.Parameters.AddWithValue("kod", Int32.Parse(fizmod_kod));
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (reader["nev"].ToString() == "bankkártyás befizetés") return PaymentMethodType.CARD;
                            if (reader["nev"].ToString() == "Átutalás" || reader["nev"].ToString() == "csekk") return PaymentMethodType.TRANSFER;
                            if (reader["nev"].ToString() == "Pénztár" || reader["nev"].ToString() == "Pénztár" || reader["nev"].ToString() == "Pénzbeszedô") return PaymentMethodType.CASH;
                            return PaymentMethodType.TRANSFER;
                        }
                    }
                }
                else
                {
                    // The default schema stores flag columns instead of names, and the checks run
                    // in order. bankkartya 1 gives CARD, then keszpenzes 1 gives CASH, then
                    // keszpenzes 0 together with halasztott_fizetesu 1 gives TRANSFER. A row with
                    // keszpenzes 0 and halasztott_fizetesu 0 matches none of these and ends as
                    // OTHER.
                    cmd = new NpgsqlCommand(@"SELECT * FROM fizetesmod WHERE kod = :kod LIMIT 1", conn);
                    cmd.Parameters.AddWithValue("kod", Int32.Parse(fizmod_kod));
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (Int32.Parse(reader["bankkartya"].ToString()) == 1) return PaymentMethodType.CARD;
                            if (Int32.Parse(reader["keszpenzes"].ToString()) == 1) return PaymentMethodType.CASH;
                            if (Int32.Parse(reader["keszpenzes"].ToString()) == 0 && Int32.Parse(reader["halasztott_fizetesu"].ToString()) == 1) return PaymentMethodType.TRANSFER;
                        }
                    }
                }
            }
            // Reached when the lookup finds no row, or when the default-schema flags match no
            // case.
            return PaymentMethodType.OTHER;
        }

        /// <summary>
        /// Maps a unit code to UnitOfMeasureType. It first reads the unit's nav_code column and,
        /// when that is not recognised, falls back to the unit's short name. Both values are
        /// lower-cased before matching, so "KG" and "kg" behave the same. It returns OWN when no
        /// row exists or neither value is known; the caller then sends the line's own unit text
        /// alongside it.
        /// </summary>
        public static UnitOfMeasureType MennyisegiEgyseg(PostgresConnection pc, int mee_kod)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                NpgsqlCommand cmd;
                // The three schemas keep units in different tables. Each query aliases its name
                // column to nev and also returns nav_code, so the single switch below serves all
                // of them.
                if (pc.MainProgramName == "TH_Szamla")
                {
                    cmd = new NpgsqlCommand(@"SELECT mee as nev, nav_code FROM szlaszov WHERE key = :kod LIMIT 1", conn);
                }
                else if (pc.MainProgramName == "Ber_Szamla")
                {
                    cmd = new NpgsqlCommand(@"SELECT mee as nev, nav_code FROM szolgtetel WHERE kod = :kod LIMIT 1", conn);
                }
                else
                {
                    cmd = new NpgsqlCommand(@"SELECT lang_0000040e as nev, nav_code FROM mennyisegi_egyseg WHERE kod = :kod LIMIT 1", conn);
                }
                // All three commands use the same :kod placeholder, so one parameter binding
                // serves whichever command was built.
                cmd.Parameters.AddWithValue("kod", mee_kod);
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // nav_code takes priority: "Kilogram" returns KILOGRAM without looking at
                        // the name. A NULL or empty nav_code reads as an empty string and falls
                        // through to the name-based switch.
                        switch (reader["nav_code"].ToString().ToLower())
                        {
                            case "piece": return UnitOfMeasureType.PIECE;
                            case "kilogram": return UnitOfMeasureType.KILOGRAM;
                            case "ton": return UnitOfMeasureType.TON;
                            case "kwh": return UnitOfMeasureType.KWH;
                            case "day": return UnitOfMeasureType.DAY;
                            case "hour": return UnitOfMeasureType.HOUR;
                            case "minute": return UnitOfMeasureType.MINUTE;
                            case "month": return UnitOfMeasureType.MONTH;
                            case "liter": return UnitOfMeasureType.LITER;
                            case "kilometer": return UnitOfMeasureType.KILOMETER;
                            case "cubic_meter": return UnitOfMeasureType.CUBIC_METER;
                            case "meter": return UnitOfMeasureType.METER;
                            case "linear_meter": return UnitOfMeasureType.LINEAR_METER;
                            case "carton": return UnitOfMeasureType.CARTON;
                            case "pack": return UnitOfMeasureType.PACK;
                            default:
                                {
                                    // Fallback on the short unit name. For example, an empty
                                    // nav_code with the name "Db" lower-cases to "db" and returns
                                    // PIECE. "m2" is listed explicitly but maps to OWN, the same
                                    // result as any unlisted name.
                                    switch (reader["nev"].ToString().ToLower())
                                    {
                                        case "db": return UnitOfMeasureType.PIECE;
                                        case "kg": return UnitOfMeasureType.KILOGRAM;
                                        case "t": return UnitOfMeasureType.TON;
                                        case "kwh": return UnitOfMeasureType.KWH;
                                        case "nap": return UnitOfMeasureType.DAY;
                                        case "h": return UnitOfMeasureType.HOUR;
                                        case "perc": return UnitOfMeasureType.MINUTE;
                                        case "hó": return UnitOfMeasureType.MONTH;
                                        case "l": return UnitOfMeasureType.LITER;
                                        case "km": return UnitOfMeasureType.KILOMETER;
                                        case "m2": return UnitOfMeasureType.OWN;
                                        case "m": return UnitOfMeasureType.METER;
                                        case "fm": return UnitOfMeasureType.LINEAR_METER;
                                        case "dob": return UnitOfMeasureType.CARTON;
                                        case "cs": return UnitOfMeasureType.PACK;
                                        default: return UnitOfMeasureType.OWN;
                                    }
                                }
                        }
                    }
                    // No unit row for the code: the line is treated as having its own unit.
                    return UnitOfMeasureType.OWN;
                }
            }
        }

        /// <summary>
        /// Counts the lines of one invoice. For each schema it uses the same join and filters as
        /// the line query in SzamlaXMLGeneralasa.
        /// </summary>
        private static long SzamlaTetelek(PostgresConnection pc, int szamla_kod)
        {
            long cnt = 0;
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                NpgsqlCommand cmd;

                if (pc.MainProgramName == "TH_Szamla")
                {
                    cmd = new NpgsqlCommand(@"SELECT COUNT(*)
                                    FROM tetel rm
                                    WHERE rm.fej_kod = :kod", conn);
                }
                else if (pc.MainProgramName == "Ber_Szamla")
                {
                    cmd = new NpgsqlCommand(@"SELECT COUNT(*)
                                    FROM tetel rm
                                    WHERE rm.tetel_szamla_kod = :kod", conn);
                }
                else
                {
                    // The default schema joins bizonylatszoveg and afa_kulcs and requires
                    // fobizonylaton_nem_jelenik_meg = 0. A movement without a text row, with an
                    // unknown VAT key, or flagged as hidden is not counted.
                    cmd = new NpgsqlCommand(@"SELECT COUNT(*)
                                    FROM raktar_mozgas rm, bizonylatszoveg bsz, afa_kulcs
                                    WHERE rm.kod = bsz.sor_kod
                                      AND rm.afakulcs = afa_kulcs.kod
                                      AND rm.fej_kod = :kod and fobizonylaton_nem_jelenik_meg = 0", conn);
                }
                cmd.Parameters.AddWithValue("kod", szamla_kod);
                // PostgreSQL returns COUNT(*) as bigint, which Npgsql yields as Int64, so the
                // unboxing cast to long matches. An invoice with no lines gives 0.
                cnt = (long)cmd.ExecuteScalar();
                conn.Close();
            }
            return cnt;
        }

        /// <summary>
        /// Maps the numeric line type to a product code category. 0, 6 and 8 give SZJ; 1 to 5 and 7
        /// give VTSZ; anything else, for example 9, 10 or a negative value, gives OTHER.
        /// </summary>
        public static ProductCodeCategoryType Tetel_fajta(int tetel_tipus)
        {
            if (tetel_tipus == 0 || tetel_tipus == 6 || tetel_tipus == 8)
                return ProductCodeCategoryType.SZJ;
            // && binds tighter than ||, so this condition reads as (1 <= t && t <= 5) || t == 7.
            if (1 <= tetel_tipus && tetel_tipus <= 5 || tetel_tipus == 7)
                return ProductCodeCategoryType.VTSZ;
            return ProductCodeCategoryType.OTHER;
        }

        /// <summary>
        /// Returns the header code of the invoice that fej_kod refers to directly, or 0 when it
        /// refers to none. The storno link is taken first. A source link of kind 5, 16 or 18 then
        /// overrides it when both are present. foszamla_kereso calls this method repeatedly to
        /// climb the chain.
        /// </summary>
        public static Int32 elozmenyszamla_kereso(PostgresConnection pc, Int32 fej_kod)
        {
            Int32 elozmeny_fej_kod = 0;
            NpgsqlCommand cmd;
            var conn = new NpgsqlConnection(pc.GetConnectionString());
            try
            {
                conn.Open();
                // The two szamla schemas have no source-document link, so their query returns
                // constants for the source columns and only the storno link can be found. The
                // subquery yields the code of the row whose document number equals
                // szamla_sztornobizonylat, but only when szamla_sztornozo is true; otherwise it
                // yields NULL.
                if (pc.MainProgramName == "Ber_Szamla")
                    cmd = new NpgsqlCommand(@"SELECT(SELECT kod FROM szamla WHERE szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat AND rmf.szamla_sztornozo = True) as sztornozott_bizonylat_kod, 0 as forras_bizonylat_kod, 5 as forras_bizonylat_fajta
                                                                      FROM szamla rmf
                                                                     WHERE rmf.kod = :fejKod", conn);
                else if (pc.MainProgramName == "TH_Szamla")
                    cmd = new NpgsqlCommand(@"SELECT(SELECT kod FROM szamla WHERE szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat AND rmf.szamla_sztornozo = True) as sztornozott_bizonylat_kod, 0 as forras_bizonylat_kod, 5 as forras_bizonylat_fajta
                                                                      FROM szamla rmf
                                                                     WHERE rmf.kod = :fejKod", conn);
                else cmd = new NpgsqlCommand(@"SELECT rmf.sztornozott_bizonylat_kod, rmf.forras_bizonylat_kod, rmf.forras_bizonylat_fajta
                                                                      FROM raktar_mozgas_fej rmf 
                                                                     WHERE rmf.kod = :fejKod", conn);
                cmd.Parameters.AddWithValue("fejKod", fej_kod);
                using (NpgsqlDataReader rdr = cmd.ExecuteReader())
                {
                    // No header row: Read returns false and the method returns 0, which ends a
                    // chain walk.
                    if (rdr.Read())
                    {
                        int SztornozottBizonylatKod;
                        // A NULL storno column reads as an empty string, TryParse fails, and the
                        // value becomes 0, so a header without a storno link contributes nothing
                        // here.
                        if (!Int32.TryParse(rdr["sztornozott_bizonylat_kod"].ToString(), out SztornozottBizonylatKod))
                            SztornozottBizonylatKod = 0;
                        if (SztornozottBizonylatKod != 0)
                        {
                            elozmeny_fej_kod = SztornozottBizonylatKod;
                        }

                        // The source link wins over the storno link. Example: with
                        // sztornozott_bizonylat_kod 40 and forras_bizonylat_kod 55 of kind 16, the
                        // result is 55; if the kind is 3, the result stays 40.
                        if (Int32.Parse(rdr["forras_bizonylat_kod"].ToString()) != 0 && (Int32.Parse(rdr["forras_bizonylat_fajta"].ToString()) == 5 || Int32.Parse(rdr["forras_bizonylat_fajta"].ToString()) == 16 || Int32.Parse(rdr["forras_bizonylat_fajta"].ToString()) == 18))
                        {
                            elozmeny_fej_kod = Int32.Parse(rdr["forras_bizonylat_kod"].ToString());
                        }
                    }
                }
            }
            finally
            {
                // Disposing closes the connection whether the query succeeded or threw.
                conn?.Dispose();
            }

            return elozmeny_fej_kod;
        }

        /// <summary>
        /// Follows elozmenyszamla_kereso from fej_kod until it returns 0, and returns the last
        /// non-zero code, which is the first invoice of the chain. Example: storno 101 refers to
        /// 100, and 100 refers to nothing. The calls return 100 and then 0, so the result is 100. A
        /// header with no reference returns itself. Each step opens a new connection inside
        /// elozmenyszamla_kereso.
        /// </summary>
        public static Int32 foszamla_kereso(PostgresConnection pc, Int32 fej_kod)
        {
            Int32 _fejKod = fej_kod;
            while (true)
            {
                int ElozoFejKod = elozmenyszamla_kereso(pc, _fejKod);
                if (ElozoFejKod != 0)
                {
                    _fejKod = ElozoFejKod;
                }
                else
                {
                    break;
                }

            }

            return _fejKod;
        }

        /// <summary>
        /// Counts the already submitted invoices in the chain rooted at fej_kod, together with
        /// their lines. The inner join on nav_invoices limits every branch to headers with at least
        /// one such row. The UNION covers the root and up to three generations of invoices that
        /// refer to it, and removes duplicate rows. Szamlak receives the number of rows, SorokSzama
        /// the sum of their line counts, and Sorszama the line count of the last row read.
        /// </summary>
        public static TalaltSzamlak bekuldott_bizonylatok(PostgresConnection pc, Int32 fej_kod)
        {
            // All three counters start at 0, so a chain with nothing submitted returns Szamlak 0
            // and SorokSzama 0.
            TalaltSzamlak _talaltSzamlak = new TalaltSzamlak();

            _talaltSzamlak.Szamlak = 0;
            _talaltSzamlak.SorokSzama = 0;
            _talaltSzamlak.Sorszama = 0;
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                NpgsqlCommand cmd;
                // In Ber_Szamla, lines join their header through the document number
                // (tetel_bizonylatszam) rather than a code. Each later SELECT goes one generation
                // deeper: children name the root's document number in szamla_sztornobizonylat,
                // grandchildren name a child's number, and the last branch reaches the third
                // generation. TH_Szamla follows the same pattern but joins lines on fej_kod.
                if (pc.MainProgramName == "Ber_Szamla")
                    cmd = new NpgsqlCommand(@"SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf
                       LEFT JOIN tetel rm ON rm.tetel_bizonylatszam = rmf.szamla_bizonylatszam 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod
                       WHERE rmf.kod = :fej_kod
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf
                       LEFT JOIN tetel rm ON rm.tetel_bizonylatszam = rmf.szamla_bizonylatszam 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod
                       WHERE rmf.szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod)
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf 
                       LEFT JOIN tetel rm ON rm.tetel_bizonylatszam = rmf.szamla_bizonylatszam 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod
                       INNER JOIN (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod)) data ON rmf.szamla_sztornobizonylat = data.szamla_bizonylatszam
                      GROUP BY rmf.kod    
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf 
                       LEFT JOIN tetel rm ON rm.tetel_bizonylatszam = rmf.szamla_bizonylatszam 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod
                       INNER JOIN (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat in (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod))) data ON rmf.szamla_sztornobizonylat = data.szamla_bizonylatszam
                      GROUP BY rmf.kod", conn);
                else if (pc.MainProgramName == "TH_Szamla")
                    cmd = new NpgsqlCommand(@"SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf
                       LEFT JOIN tetel rm ON rm.fej_kod = rmf.kod  
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod
                       WHERE rmf.kod = :fej_kod
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf
                       LEFT JOIN tetel rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod
                       WHERE rmf.szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod)
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf 
                       LEFT JOIN tetel rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod
                       INNER JOIN (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod)) data ON rmf.szamla_sztornobizonylat = data.szamla_bizonylatszam
                      GROUP BY rmf.kod    
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf 
                       LEFT JOIN tetel rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod
                       INNER JOIN (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat in (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod))) data ON rmf.szamla_sztornobizonylat = data.szamla_bizonylatszam
                      GROUP BY rmf.kod", conn);
                else cmd = new NpgsqlCommand(@"SELECT rmf.kod, COUNT(rm.*) as cnt FROM raktar_mozgas_fej rmf
                       LEFT JOIN raktar_mozgas rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod 
                       WHERE rmf.kod = :fej_kod
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM raktar_mozgas_fej rmf
                       LEFT JOIN raktar_mozgas rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod 
                       WHERE rmf.sztornozott_bizonylat_kod = :fej_kod
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM raktar_mozgas_fej rmf
                       LEFT JOIN raktar_mozgas rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod 
                       WHERE (rmf.forras_bizonylat_kod = :fej_kod and ((rmf.forras_bizonylat_fajta = 5) or (rmf.forras_bizonylat_fajta = 16) or (rmf.forras_bizonylat_fajta = 18)))
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM raktar_mozgas_fej rmf 
                       LEFT JOIN raktar_mozgas rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod 
                       INNER JOIN (SELECT kod FROM raktar_mozgas_fej WHERE sztornozott_bizonylat_kod = :fej_kod
                                   UNION
                                   SELECT kod FROM raktar_mozgas_fej WHERE (forras_bizonylat_kod = :fej_kod and ((forras_bizonylat_fajta = 5) or (forras_bizonylat_fajta = 16) or (forras_bizonylat_fajta = 18)) )) data ON rmf.sztornozott_bizonylat_kod = data.kod
                      GROUP BY rmf.kod    
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM raktar_mozgas_fej rmf 
                       LEFT JOIN raktar_mozgas rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod 
                       INNER JOIN (SELECT kod FROM raktar_mozgas_fej WHERE sztornozott_bizonylat_kod in (SELECT kod FROM raktar_mozgas_fej WHERE sztornozott_bizonylat_kod = :fej_kod
                                                                                                         UNION
                                                                                                         SELECT kod FROM raktar_mozgas_fej WHERE (forras_bizonylat_kod = :fej_kod and ( (forras_bizonylat_fajta = 5) or (forras_bizonylat_fajta = 16) or (forras_bizonylat_fajta = 18) ) ))) data ON rmf.sztornozott_bizonylat_kod = data.kod 
                      GROUP BY rmf.kod", conn);
                // One parameter serves every :fej_kod placeholder in the chosen query. In the
                // default schema, children are found through either sztornozott_bizonylat_kod or a
                // source link of kind 5, 16 or 18; deeper generations are followed only through
                // sztornozott_bizonylat_kod.
                cmd.Parameters.AddWithValue("fej_Kod", fej_kod);

                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    // Example: a root submitted with 3 lines and one submitted storno with 3 lines
                    // give the rows (100, 3) and (101, 3). That produces Szamlak 2, SorokSzama 6
                    // and Sorszama 3.
                    while (reader.Read())
                    {
                        _talaltSzamlak.Szamlak = _talaltSzamlak.Szamlak + 1;
                        _talaltSzamlak.Sorszama = Int32.Parse(reader["cnt"].ToString());
                        _talaltSzamlak.SorokSzama = _talaltSzamlak.SorokSzama + _talaltSzamlak.Sorszama;
                    }
                }
            }

            return _talaltSzamlak;
        }

        /// <summary>
        /// Builds the customer block from the reader's current row. The row must hold the adoszam,
        /// adoszam_csoportos, nev, telepules, iszam, cim, orszag_kod, adoszam_fajta,
        /// afa_mentes_forgalom and afa_mentes_forgalom_eu columns. A customer left without a tax
        /// number becomes PRIVATE_PERSON with no name or address. Every other customer gets a name,
        /// an address, and VAT data whose form is chosen by adoszam_fajta.
        /// </summary>
        public static CustomerInfoType GetCustomerInfoType(NpgsqlDataReader reader)
        {
            string customer_adoszam = reader["adoszam"].ToString().Trim();
            // Removes hyphens, spaces and tabs so the 8-1-2 layout becomes 11 characters:
            // "12345678-2-41" becomes "12345678241". Other characters are kept and still count
            // toward the length.
            string customer_adoszam_format = customer_adoszam.Replace("-", string.Empty).Replace(" ", string.Empty).Replace("\t", string.Empty);
            int customer_adoszam_length = customer_adoszam_format.Length;
            string customer_adoszam_csoportos = reader["adoszam_csoportos"].ToString().Trim();
            string customer_adoszam_csoportos_format = customer_adoszam_csoportos.Replace("-", string.Empty).Replace(" ", string.Empty).Replace("\t", string.Empty);
            int customer_adoszam_csoportos_length = customer_adoszam_csoportos_format.Length;
            string customer_nev = reader["nev"].ToString();
            string customer_telepules = reader["telepules"].ToString().Trim();
            string customer_irszam = reader["iszam"].ToString().Trim();
            string customer_cim = reader["cim"].ToString().Trim();
            string customer_orszag = reader["orszag_kod"].ToString().Trim();
            // adoszam_fajta selects the kind of tax number. 0 means the kind is derived below from
            // the exemption flags and the country. Both szamla schemas always supply 0.
            int adoszam_fajta = Int32.Parse(reader["adoszam_fajta"].ToString());
            // A Hungarian customer (an empty country code counts as HU, see below) of kind 0 or 1
            // whose tax number does not have 11 characters after removing separators is treated
            // as having no tax number. This makes the customer a PRIVATE_PERSON below.
            if (customer_orszag == "HU" || string.IsNullOrEmpty(customer_orszag))
            {
                if (adoszam_fajta == 1 || adoszam_fajta == 0)
                    if (customer_adoszam_length != 11)
                    {
                        customer_adoszam = "";
                        customer_adoszam_format = "";
                        customer_adoszam_length = 0;
                    }
            }

            // The country is normalised only after the tax-number check above, which already
            // treated an empty code as Hungarian. From here on, an empty code is "HU".
            if (string.IsNullOrEmpty(customer_orszag))
            {
                customer_orszag = "HU";
            }

            // EU membership is a fixed list of 27 two-letter codes that includes HU and writes
            // Greece as "GR". Any other code, for example "CH", counts as a third country.
            bool EU_Beli = false;
            if (customer_orszag == "FI" || customer_orszag == "SE" || customer_orszag == "EE" || customer_orszag == "LV" || customer_orszag == "LT" || customer_orszag == "IE" || customer_orszag == "DK" || customer_orszag == "NL" || customer_orszag == "DE" || customer_orszag == "PL" || customer_orszag == "BE" || customer_orszag == "LU" || customer_orszag == "CZ" || customer_orszag == "SK" || customer_orszag == "FR" || customer_orszag == "AT" || customer_orszag == "HU" || customer_orszag == "RO" || customer_orszag == "IT" || customer_orszag == "SI" || customer_orszag == "HR" || customer_orszag == "PT" || customer_orszag == "ES" || customer_orszag == "BG" || customer_orszag == "GR" || customer_orszag == "MT" || customer_orszag == "CY")
            {
                EU_Beli = true;
            }

            // customerVatData is attached only when a tax number remains. For a kind other than 1,
            // 2 or 3 it is attached with no item set.
            CustomerVatDataType customerVatData = new CustomerVatDataType();
            CustomerInfoType customerInfoType = new CustomerInfoType();
            if (!string.IsNullOrEmpty(customer_adoszam))
            {
                // Name and address are filled only for customers with a tax number. The country
                // uses the normalised code, and the street text goes into additionalAddressDetail.
                customerInfoType.customerName = customer_nev;
                customerInfoType.customerAddress = new AddressType { Item = new SimpleAddressType { countryCode = customer_orszag, city = customer_telepules, postalCode = customer_irszam, additionalAddressDetail = customer_cim } };
                // DOMESTIC is the starting status; kinds 2 and 3 below overwrite it with OTHER.
                customerInfoType.customerVatStatus = CustomerVatStatusType.DOMESTIC;
                // Resolves kind 0 into 1, 2 or 3. With both flags "0": a Hungarian customer gets
                // kind 1. An EU customer gets kind 1 only when the number is written like
                // "12345678-2-41", that is, 11 cleaned characters with hyphens at raw indexes 8
                // and 10; otherwise kind 2. Any other country gets kind 3. If the flags are not
                // both "0", afa_mentes_forgalom "1" gives 3, or else afa_mentes_forgalom_eu "1"
                // gives 2. Any other flag text leaves kind 0, and no VAT item is set.
                if (adoszam_fajta == 0)
                {
                    if (reader["afa_mentes_forgalom"].ToString() == "0" && reader["afa_mentes_forgalom_eu"].ToString() == "0")
                    {
                        if (customer_orszag == "HU")
                        {
                            adoszam_fajta = 1;
                        }
                        else
                        {
                            if (EU_Beli)
                            {
                                if (customer_adoszam_length == 11 && customer_adoszam[8] == '-' && customer_adoszam[10] == '-')
                                {
                                    adoszam_fajta = 1;
                                }
                                else
                                {
                                    adoszam_fajta = 2;
                                }
                            }
                            else
                            {
                                adoszam_fajta = 3;
                            }
                        }
                    }
                    else
                    {
                        if (reader["afa_mentes_forgalom"].ToString() == "1")
                        {
                            adoszam_fajta = 3;
                        }
                        else
                        {
                            if (reader["afa_mentes_forgalom_eu"].ToString() == "1")
                            {
                                adoszam_fajta = 2;
                            }

                        }
                    }
                }
                // Kind 1 is a domestic number split into taxpayerId (8 characters), vatCode (1)
                // and countyCode (2). For example, "12345678241" gives "12345678", "2" and "41".
                if (adoszam_fajta == 1)
                {
                    // vatCode "4" marks a group member. If adoszam_csoportos cleans to 11
                    // characters with vatCode "5", the group number becomes the main
                    // customerTaxNumber and the customer's own number goes into its
                    // groupMemberTaxNumber.
                    if (customer_adoszam_format.Substring(8, 1) == "4")
                    {
                        if (customer_adoszam_csoportos_format.Length == 11 && customer_adoszam_csoportos_format.Substring(8, 1) == "5")
                        {
                            customerVatData.ItemElementName = ItemChoiceType.customerTaxNumber;
                            customerVatData.Item = new CustomerTaxNumberType { taxpayerId = customer_adoszam_csoportos_format.Substring(0, 8), vatCode = customer_adoszam_csoportos_format.Substring(8, 1), countyCode = customer_adoszam_csoportos_format.Substring(9, 2), groupMemberTaxNumber = new CustomerTaxNumberType { taxpayerId = customer_adoszam_format.Substring(0, 8), vatCode = customer_adoszam_format.Substring(8, 1), countyCode = customer_adoszam_format.Substring(9, 2) } };
                        }
                        else
                        {
                            // A group member without a usable group number: only
                            // groupMemberTaxNumber is filled, and the outer element's taxpayerId,
                            // vatCode and countyCode stay null.
                            if (customer_adoszam_length == 11)
                            {
                                customerVatData.ItemElementName = ItemChoiceType.customerTaxNumber;
                                customerVatData.Item = new CustomerTaxNumberType { groupMemberTaxNumber = new CustomerTaxNumberType { taxpayerId = customer_adoszam_format.Substring(0, 8), vatCode = customer_adoszam_format.Substring(8, 1), countyCode = customer_adoszam_format.Substring(9, 2) } };
                            }
                        }
                    }
                    else
                    {
                        // Any other vatCode produces a plain tax number, but only when the cleaned
                        // number has 11 characters; otherwise no item is set.
                        if (customer_adoszam_length == 11)
                        {
                            customerVatData.ItemElementName = ItemChoiceType.customerTaxNumber;
                            customerVatData.Item = new CustomerTaxNumberType { taxpayerId = customer_adoszam_format.Substring(0, 8), vatCode = customer_adoszam_format.Substring(8, 1), countyCode = customer_adoszam_format.Substring(9, 2) };
                        }
                    }
                }
                // Kind 2 is a community VAT number with separators removed and upper-cased, so "hu
                // 12345678" becomes "HU12345678".
                if (adoszam_fajta == 2)
                {
                    customerInfoType.customerVatStatus = CustomerVatStatusType.OTHER;
                    customerVatData.ItemElementName = ItemChoiceType.communityVatNumber;
                    customerVatData.Item = customer_adoszam.Replace("-", string.Empty).Replace(" ", string.Empty).Replace("\t", string.Empty).ToUpper();
                }
                // Kind 3 is a third-country identifier with separators removed and its case kept.
                if (adoszam_fajta == 3)
                {
                    customerInfoType.customerVatStatus = CustomerVatStatusType.OTHER;
                    customerVatData.ItemElementName = ItemChoiceType.thirdStateTaxId;
                    customerVatData.Item = customer_adoszam.Replace("-", string.Empty).Replace(" ", string.Empty).Replace("\t", string.Empty);
                }
                customerInfoType.customerVatData = customerVatData;
            }
            else
            {
                // Covers customers with an empty tax number, including a HU kind 0 or 1 customer
                // whose number did not clean to 11 characters.
                customerInfoType.customerVatStatus = CustomerVatStatusType.PRIVATE_PERSON;
            }
            return customerInfoType;
        }

        /// <summary>
        /// Builds the supplier block. Name, postal code, city, street and bank account are parsed
        /// from the free-text kiallito_sorok column. If any of the first four is missing, all four
        /// come from tulajdonos; a missing or malformed bank account is likewise replaced by
        /// tulajdonos's account. Tax numbers, the community VAT number and the group number always
        /// come from tulajdonos. Both szamla schemas supply an empty kiallito_sorok, so for them
        /// every value comes from tulajdonos.
        /// </summary>
        public static SupplierInfoType GetSupplierInfoType(NpgsqlDataReader reader, Tulajdonos tulajdonos)
        {
            string kiallito_nev = String.Empty;
            string kiallito_iszam = String.Empty;
            string kiallito_telepules = String.Empty;
            string kiallito_utca = String.Empty;
            string kiallito_bankszamla = String.Empty;
            string banksor = String.Empty;

            // streetLineNext and bankLineNext are set to 2 by a "Cím" or "Ban" line and mean that
            // the next line holds the street or the account. They are tested before that same
            // line's prefix checks set them, so they act only on the following line.
            int len = 0;
            int streetLineNext = 0;
            int bankLineNext = 0;
            SupplierInfoType supplierInfoType = new SupplierInfoType();
            // Any exception thrown while parsing is caught and written to the console. Fields
            // parsed before it keep their values, and the fallbacks below fill in the rest.
            try
            {
                string kiallito_sorok = reader["kiallito_sorok"].ToString();
                // Splits on Environment.NewLine and drops empty entries, so the text must use the
                // platform's line ending; text with a different ending is not split.
                foreach (string s in kiallito_sorok.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    len = s.Length;
                    // A line shorter than 3 characters cannot carry a prefix. The else branch
                    // clears both pending flags, so such a line cancels an expected street or bank
                    // line.
                    if (len >= 3)
                    {
                        // Prefix matching is case-sensitive and uses fixed offsets: the name
                        // starts at index 6, three characters after the prefix.
                        if (s.Substring(0, 3) == "Név") { if (len >= 6) kiallito_nev = s.Substring(6); }
                        // The street line after a "Cím" line is taken from index 2 on. The flag is
                        // cleared even when the line is too short to read.
                        if (streetLineNext == 2) { if (len >= 2) kiallito_utca = s.Substring(2); streetLineNext = 0; }
                        // From a "Cím" line, indexes 6 to 9 are taken as the four-character postal
                        // code and index 11 onward as the city. The next line is then expected to
                        // hold the street.
                        if (s.Substring(0, 3) == "Cím") { if (len >= 10) kiallito_iszam = s.Substring(6, 4); if (len >= 11) kiallito_telepules = s.Substring(11); streetLineNext = 2; }
                        // The account line after a "Ban" line is normalised to 26 characters: 18
                        // characters get "00000000" appended, and 17 get "-00000000". For example,
                        // "11111111-22222222" becomes "11111111-22222222-00000000". The result is
                        // kept only with hyphens at indexes 8 and 17; otherwise banksor is cleared
                        // and the owner's account is used.
                        if (bankLineNext == 2)
                        {
                            if (len >= 2) banksor = s.Substring(2).Trim();
                            bankLineNext = 0;
                            if (banksor.Length == 18) banksor += "00000000";
                            if (banksor.Length == 17) banksor += "-00000000";
                            if (banksor.Length > 8)
                            {
                                if (!banksor.Substring(8, 1).Equals("-") || !banksor.Substring(17, 1).Equals("-")) banksor = "";
                            }
                            else
                            {
                                banksor = "";
                            }
                        }
                        // A "Ban" line sets bankLineNext; the account number itself is read from
                        // the line after it.
                        if (s.Substring(0, 3) == "Ban") { if (len >= 7) kiallito_bankszamla = s.Substring(7); bankLineNext = 2; }
                    }
                    else
                    {
                        streetLineNext = 0; bankLineNext = 0;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("{0} Exception caught.", e);
            }
            // The fallback is all-or-nothing. If any one of name, street, postal code or city is
            // empty, all four are replaced from tulajdonos, so parsed and owner address fields are
            // never mixed.
            if ((kiallito_nev == "" || kiallito_utca == "" || kiallito_iszam == "") || kiallito_telepules == "")
            {
                kiallito_nev = tulajdonos.TulajdonosNev1;
                kiallito_iszam = tulajdonos.TulajdonosIszam;
                kiallito_telepules = tulajdonos.TulajdonosTelepules;
                kiallito_utca = tulajdonos.TulajdonosUtca;
            }

            // A parsed and validated account wins. Otherwise the owner's account is used without
            // the format check above.
            if (banksor == "")
            {
                banksor = tulajdonos.TulajdonosBankszamla;
            }

            // The supplier country is always "HU". An empty banksor becomes null for
            // supplierBankAccountNumber. individualExemption is true when the owner's vatCode part
            // is "1".
            supplierInfoType = new SupplierInfoType
            {
                supplierTaxNumber = new TaxNumberType { taxpayerId = tulajdonos.TulajdonosAdoszam1, vatCode = tulajdonos.TulajdonosAdoszam2, countyCode = tulajdonos.TulajdonosAdoszam3 },
                supplierName = kiallito_nev.Trim(),
                supplierAddress = new AddressType { Item = new SimpleAddressType { countryCode = "HU", postalCode = kiallito_iszam.Trim(), city = kiallito_telepules.Trim(), additionalAddressDetail = kiallito_utca.Trim() } },
                individualExemption = (tulajdonos.TulajdonosAdoszam2 == "1"),
                supplierBankAccountNumber = (banksor == "" ? null : banksor)
            };
            // Optional elements are set only when the owner value differs from the empty string.
            if (tulajdonos.KozossegiAdoszam != "")
            {
                supplierInfoType.communityVatNumber = tulajdonos.KozossegiAdoszam;
            }
            if (tulajdonos.TulajdonosAdoszamCsoportos != "")
            {
                supplierInfoType.groupMemberTaxNumber = new TaxNumberType { taxpayerId = tulajdonos.TulajdonosAdoszamCsoportos1, vatCode = tulajdonos.TulajdonosAdoszamCsoportos2, countyCode = tulajdonos.TulajdonosAdoszamCsoportos3 };
            }
            return supplierInfoType;
        }

        /// <summary>
        /// Returns the exchange rate of the header that owns raktar_mozgas line sor_kod. Only
        /// KerRend is queried. Other programs, a missing row, or an unparsable value all return 0.
        /// </summary>
        public static decimal eloleg_tetel_arfolyam(PostgresConnection pc, int sor_kod)
        {
            decimal arfolyam = 0;
            NpgsqlCommand cmd;
            var conn = new NpgsqlConnection(pc.GetConnectionString());
            try
            {
                conn.Open();
                if (pc.MainProgramName == "KerRend")
                {
                    cmd = new NpgsqlCommand(@"SELECT deviza_arfolyam 
                                                          FROM raktar_mozgas_fej 
                                                         WHERE raktar_mozgas_fej.kod = (SELECT fej_kod FROM raktar_mozgas WHERE raktar_mozgas.kod = :sorKod LIMIT 1) 
                                                        LIMIT 1", conn);
                    cmd.Parameters.AddWithValue("sorKod", sor_kod);
                    using (NpgsqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            // The decimal goes through its current-culture string form and back,
                            // so ToString and TryParse use the same separator.
                            if (!Decimal.TryParse(rdr["deviza_arfolyam"].ToString(), out arfolyam))
                                arfolyam = 0;
                        }
                    }
                }
            }
            finally
            {
                conn?.Dispose();
            }

            return arfolyam;
        }

        /// <summary>
        /// Returns the payment date for an advance line: the penzeszkoz_iktato date of the line's
        /// header. Outside KerRend, or when no such row exists, it returns today's UTC date at
        /// midnight. If the stored date cannot be parsed, it tries the header's fiz_hatarido and
        /// then kelte.
        /// </summary>
        public static DateTime eloleg_tetel_fizetes_nap(PostgresConnection pc, int sor_kod)
        {
            // Formatting and re-parsing drops the time of day, leaving today's UTC date with Kind
            // Unspecified.
            DateTime fiz_nap = DateTime.ParseExact(DateTime.UtcNow.ToString("yyyy-MM-dd"), "yyyy-MM-dd", null);
            NpgsqlCommand cmd;
            var conn = new NpgsqlConnection(pc.GetConnectionString());
            try
            {
                conn.Open();
                if (pc.MainProgramName == "KerRend")
                {
                    cmd = new NpgsqlCommand(@"SELECT datum 
                                                          FROM penzeszkoz_iktato 
                                                         WHERE penzeszkoz_iktato.raktar_mozgas_fej_kod = (SELECT fej_kod FROM raktar_mozgas WHERE raktar_mozgas.kod = :sorKod LIMIT 1) 
                                                        LIMIT 1", conn);
                    cmd.Parameters.AddWithValue("sorKod", sor_kod);
                    using (NpgsqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            // A failed TryParse sets fiz_nap to DateTime.MinValue, so today's
                            // default is lost from this point. If the header row is missing, or
                            // neither of its dates parses, the method returns DateTime.MinValue.
                            if (!DateTime.TryParse(rdr["datum"].ToString(), out fiz_nap))
                            {
                                // rdr is still open, so this second command runs on its own
                                // connection.
                                using (NpgsqlConnection headerConn = new NpgsqlConnection(pc.GetConnectionString()))
                                {
                                    headerConn.Open();
                                    NpgsqlCommand headerCmd = new NpgsqlCommand(@"SELECT fiz_hatarido, kelte 
                                                          FROM raktar_mozgas_fej 
                                                         WHERE raktar_mozgas_fej.kod = (SELECT fej_kod FROM raktar_mozgas WHERE raktar_mozgas.kod = :sorKod LIMIT 1) 
                                                        LIMIT 1", headerConn);
                                    headerCmd.Parameters.AddWithValue("sorKod", sor_kod);
                                    using (NpgsqlDataReader headerRdr = headerCmd.ExecuteReader())
                                    {
                                        if (headerRdr.Read())
                                        {

                                            // fiz_hatarido is tried first, then kelte. Each failed
                                            // TryParse leaves DateTime.MinValue in fiz_nap.
                                            if (!DateTime.TryParse(headerRdr["fiz_hatarido"].ToString(), out fiz_nap))
                                            {
                                                if (!DateTime.TryParse(headerRdr["kelte"].ToString(), out fiz_nap))
                                                {

                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                conn?.Dispose();
            }

            return fiz_nap;
        }

        /// <summary>
        /// Concatenates csk_1, csk_23, csk_45 and csk_67 of one termekdij row, in that order and
        /// without separators. NULL parts add nothing. Returns "" outside KerRend or when no row
        /// exists.
        /// </summary>
        public static string termekdij_csk(PostgresConnection pc, int termekdij_kod)
        {
            string csk = "";
            NpgsqlCommand cmd;
            var conn = new NpgsqlConnection(pc.GetConnectionString());
            try
            {
                conn.Open();
                // Only KerRend is queried; other programs get "" without opening a command.
                if (pc.MainProgramName == "KerRend")
                {
                    cmd = new NpgsqlCommand(@"SELECT csk_1, csk_23, csk_45, csk_67 
                                                          FROM termekdij 
                                                         WHERE kod = :kod", conn);
                    cmd.Parameters.AddWithValue("kod", termekdij_kod);
                    using (NpgsqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            csk = rdr["csk_1"].ToString() + rdr["csk_23"].ToString() + rdr["csk_45"].ToString() + rdr["csk_67"].ToString();
                        }
                    }
                }
            }
            finally
            {
                conn?.Dispose();
            }

            return csk;
        }

        /// <summary>
        /// Writes the invoice XML for header fejKod to invoiceFileName and reports through
        /// operation whether it is a CREATE, STORNO or MODIFY submission. Dates that cannot be
        /// parsed are reported through LogInfo, and generation continues with DateTime.MinValue in
        /// their place. If the header row is not found, nothing is written and operation stays
        /// CREATE. For Ber_Szamla the method also writes to the database, replacing NULL VAT
        /// amounts with 0.
        /// </summary>
        public static void SzamlaXMLGeneralasa(PostgresConnection pc, Tulajdonos tulajdonos, string invoiceFileName, Int32 fejKod, Action<string> LogInfo, out ManageInvoiceOperationType operation)
        {
            // Default: an invoice with no storno or source link is a new submission.
            operation = ManageInvoiceOperationType.CREATE;
            using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
            {
                conn.Open();
                NpgsqlCommand cmd;
                bool gyujtoszamla_e = false;
                // The TH_Szamla and Ber_Szamla queries return the default query's column names,
                // with constants where the schema has no data: currency HUF at rate 1, folyamatos
                // 1, no source link, adoszam_fajta 0, and an empty kiallito_sorok. Net totals are
                // computed as gross minus VAT. In TH_Szamla, the delivery period is the earliest
                // and latest tetel_datum1 of the lines.
                if (pc.MainProgramName == "TH_Szamla")
                    cmd = new NpgsqlCommand(@"SELECT rmf.kod, rmf.szamla_datum as datum, '0:0:0' as ido, rmf.szamla_bizonylatszam as bizonylatszam, '' as c_userid,
                                'HUF' as deviza_nev, 1 as deviza_arfolyam, rmf.szamla_teljdatum as telj_datum, rmf.szamla_fizhatdatum as fiz_hatarido, 
                                rmf.szamla_fizmodkod as fizetesmod_kod, 5 as bizonylat_fajta, rmf.szamla_datum as kelte, rmf.szamla_datum as c_date, '0:0:0' as c_time,
                                rmf.szamla_brutto as brutto_arbevetel_vegosszeg, rmf.szamla_brutto as brutto_arbevetel_vegosszeg_huf,
                                rmf.szamla_brutto-rmf.szamla_afa as netto_arbevetel_vegosszeg, rmf.szamla_brutto-rmf.szamla_afa as netto_arbevetel_vegosszeg_huf,
                                rmf.szamla_afa as afa_arbevetel_vegosszeg_huf, rmf.szamla_afa as afa_arbevetel_vegosszeg,
                                0 as netto_kedvezmeny, 0 as netto_kedvezmeny_huf, rmf.nav_kuldendo, 
                                coalesce((SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)),0) as sztornozott_bizonylat_kod, 0 as forras_bizonylat_kod, 0 as forras_bizonylat_fajta, 
                                0 as afa_mentes_forgalom, 0 as afa_mentes_forgalom_eu, 1 as folyamatos, 
                                to_date((SELECT MIN(tetel_datum1) FROM tetel WHERE fej_kod = rmf.kod), 'YYYY.MM.DD.') as folyamatos_idoszak1, 
                                to_date((SELECT MAX(tetel_datum1) FROM tetel WHERE fej_kod = rmf.kod), 'YYYY.MM.DD.') as folyamatos_idoszak2, 
                                rmf.szamla_partnernev as nev, 0 as gyujtoszamla_formatum_szallito, 'Magyarország' as orszag, 'HU' as orszag_kod, rmf.szamla_partnerpiszam as iszam,
                                rmf.szamla_partnertelepules as telepules, rmf.szamla_partnerutca as cim, rmf.szamla_partneradoszam as adoszam, rmf.szamla_partneradoszam_cs as adoszam_csoportos, 0 as adoszam_fajta,
                                '' as kiallito_sorok
                           FROM szamla rmf 
                          WHERE rmf.kod = :fejKod
                          LIMIT 1", conn);
                else if (pc.MainProgramName == "Ber_Szamla")
                {
                    // Runs before the SELECT because, in SQL, szamla_brutto minus NULL is NULL.
                    // That would read as an empty string and make Decimal.Parse throw later.
                    // Generating the XML therefore also updates the szamla row.
                    NpgsqlCommand cmdUpdate = new NpgsqlCommand(@"UPDATE szamla
                                            SET szamla_afa = 0
                                           WHERE (szamla_afa is null) and (kod = :kod)", conn);
                    cmdUpdate.Parameters.AddWithValue("kod", fejKod);
                    cmdUpdate.ExecuteNonQuery();

                    cmd = new NpgsqlCommand(@"SELECT rmf.kod, rmf.szamla_datum as datum, '0:0:0' as ido, rmf.szamla_bizonylatszam as bizonylatszam, '' as c_userid,
                                'HUF' as deviza_nev, 1 as deviza_arfolyam, rmf.szamla_teljdatum as telj_datum, rmf.szamla_fizhatdatum as fiz_hatarido, 
                                rmf.szamla_fizmodkod as fizetesmod_kod, 5 as bizonylat_fajta, rmf.szamla_datum as kelte, rmf.szamla_datum as c_date, '0:0:0' as c_time,
                                rmf.szamla_brutto as brutto_arbevetel_vegosszeg, rmf.szamla_brutto as brutto_arbevetel_vegosszeg_huf,
                                rmf.szamla_brutto-rmf.szamla_afa as netto_arbevetel_vegosszeg, rmf.szamla_brutto-rmf.szamla_afa as netto_arbevetel_vegosszeg_huf,
                                rmf.szamla_afa as afa_arbevetel_vegosszeg_huf, rmf.szamla_afa as afa_arbevetel_vegosszeg,
                                0 as netto_kedvezmeny, 0 as netto_kedvezmeny_huf, rmf.nav_kuldendo, 
                                coalesce((SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)),0) as sztornozott_bizonylat_kod, 0 as forras_bizonylat_kod, 0 as forras_bizonylat_fajta,
                                0 as afa_mentes_forgalom, 0 as afa_mentes_forgalom_eu, 1 as folyamatos, 
                                rmf.szamla_idoszak1 as folyamatos_idoszak1, 
                                rmf.szamla_idoszak2 as folyamatos_idoszak2, 
                                rmf.szamla_partnernev as nev, 0 as gyujtoszamla_formatum_szallito, 'Magyarország' as orszag, 'HU' as orszag_kod, rmf.szamla_partneriszam as iszam,
                                rmf.szamla_partnertelepules as telepules, rmf.szamla_partnerutca as cim, rmf.szamla_partneradoszam as adoszam, '' as adoszam_csoportos, 0 as adoszam_fajta,
                                '' as kiallito_sorok
                           FROM szamla rmf 
                          WHERE rmf.kod = :fejKod
                          LIMIT 1", conn);
                }
                else
                    cmd = new NpgsqlCommand(@"SELECT rmf.kod, rmf.datum, rmf.ido, rmf.bizonylatszam, rmf.c_userid,
                                trim(rmf.deviza_nev) as deviza_nev,
                                rmf.deviza_arfolyam, rmf.telj_datum, rmf.fiz_hatarido, rmf.fizetesmod_kod, 
                                rmf.bizonylat_fajta, rmf.kelte, rmf.c_date, rmf.c_time,
                                round(cast(rmf.brutto_arbevetel_vegosszeg as numeric),2) as brutto_arbevetel_vegosszeg, round(cast(rmf.brutto_arbevetel_vegosszeg_huf as numeric),2) as brutto_arbevetel_vegosszeg_huf,
                                round(cast(rmf.netto_arbevetel_vegosszeg as numeric),2) as netto_arbevetel_vegosszeg, round(cast(rmf.netto_arbevetel_vegosszeg_huf as numeric),2) as netto_arbevetel_vegosszeg_huf,
                                round(cast(rmf.afa_arbevetel_vegosszeg_huf as numeric),2) as afa_arbevetel_vegosszeg_huf, round(cast(rmf.afa_arbevetel_vegosszeg as numeric),2) as afa_arbevetel_vegosszeg,
                                rmf.netto_kedvezmeny, rmf.netto_kedvezmeny_huf, rmf.nav_kuldendo, 
                                rmf.sztornozott_bizonylat_kod, rmf.forras_bizonylat_kod, rmf.forras_bizonylat_fajta,
                                rmf.afa_mentes_forgalom, rmf.afa_mentes_forgalom_eu,
                                rmf.folyamatos, rmf.folyamatos_idoszak1, rmf.folyamatos_idoszak2, 
                                bsz.partner_nev as nev, bsz.gyujtoszamla_formatum_szallito, bsz.partner_orszag as orszag, (SELECT ctr_country_code FROM wsh_co_country WHERE wsh_co_country.ctr_name = bsz.partner_orszag) as orszag_kod, bsz.partner_iszam as iszam,
                                bsz.partner_telepules as telepules, bsz.partner_cim as cim, bsz.partner_adoszam as adoszam,bsz.partner_adoszam_csoportos as adoszam_csoportos, bsz.partner_adoszam_fajta as adoszam_fajta,
                                bsz.kiallito_sorok
                           FROM raktar_mozgas_fej rmf 
                           INNER JOIN bizonylatszoveg_fej bsz ON (rmf.kod = bsz.fej_kod)
                          WHERE rmf.kod = :fejKod
                          LIMIT 1", conn);
                // The default query returns amounts rounded to 2 places by PostgreSQL and looks up
                // the country code in wsh_co_country by the partner's country name. If no name
                // matches, orszag_kod is NULL and GetCustomerInfoType treats it as "HU".
                cmd.Parameters.AddWithValue("fejKod", fejKod);
                using (NpgsqlDataReader rdr = cmd.ExecuteReader())
                {
                    // Everything below runs while rdr is still open on conn, which is why each
                    // further query here opens its own connection.
                    if (rdr.Read())
                    {
                        Int32 kodszam = Int32.Parse(rdr["kod"].ToString());
                        // gyujtoszamla_formatum_szallito 1 makes the invoice AGGREGATE and adds
                        // per-line delivery data. Both szamla schemas always supply 0.
                        gyujtoszamla_e = Int32.Parse(rdr["gyujtoszamla_formatum_szallito"].ToString()) == 1;
                        DateTime _kelte, _fizTeljesites, _fizHatarido;
                        DateTime _folyamatos1 = DateTime.MinValue;
                        DateTime _folyamatos2 = DateTime.MinValue;
                        // Dates are read through their string form with spaces removed, then
                        // parsed exactly as "yyyy.MM.dd.H:mm:ss", so that string form must match
                        // the pattern. On failure the out variable holds DateTime.MinValue and
                        // only a log line is written.
                        if (!DateTime.TryParseExact(rdr["kelte"].ToString().Replace(" ", ""), @"yyyy.MM.dd.H:mm:ss", null, System.Globalization.DateTimeStyles.None, out _kelte))
                        {
                            LogInfo(String.Format("{0} számú számla kelte nem értelmezhető dátumként! Kelte: {1}", rdr["bizonylatszam"].ToString(), rdr["kelte"].ToString().Replace(" ", "")));
                        }
                        if (!DateTime.TryParseExact(rdr["telj_datum"].ToString().Replace(" ", ""), @"yyyy.MM.dd.H:mm:ss", null, System.Globalization.DateTimeStyles.None, out _fizTeljesites))
                        {
                            LogInfo(String.Format("{0} számú számla teljesítés dátuma nem értelmezhető dátumként! Telj_datum: {1}", rdr["bizonylatszam"].ToString(), rdr["telj_datum"].ToString().Replace(" ", "")));
                        }
                        if (!DateTime.TryParseExact(rdr["fiz_hatarido"].ToString().Replace(" ", ""), @"yyyy.MM.dd.H:mm:ss", null, System.Globalization.DateTimeStyles.None, out _fizHatarido))
                        {
                            LogInfo(String.Format("{0} számú számla fizetési határideje nem értelmezhető dátumként! Fiz_hatarido: {1}", rdr["bizonylatszam"].ToString(), rdr["fiz_hatarido"].ToString().Replace(" ", "")));
                        }
                        // Only the text "1" counts. folyamatos controls the delivery period fields
                        // and periodicalSettlement; for the szamla schemas it is always 1.
                        bool folyamatos = rdr["folyamatos"].ToString() == "1";
                        if (folyamatos)
                        {
                            if (!DateTime.TryParseExact(rdr["folyamatos_idoszak1"].ToString().Replace(" ", ""), @"yyyy.MM.dd.H:mm:ss", null, System.Globalization.DateTimeStyles.None, out _folyamatos1))
                                LogInfo(String.Format("{0} számú számla folyamatos_idoszak1 nem értelmezhető dátumként ({1})", rdr["bizonylatszam"].ToString(), rdr["folyamatos_idoszak1"].ToString()));
                            if (!DateTime.TryParseExact(rdr["folyamatos_idoszak2"].ToString().Replace(" ", ""), @"yyyy.MM.dd.H:mm:ss", null, System.Globalization.DateTimeStyles.None, out _folyamatos2))
                                LogInfo(String.Format("{0} számú számla folyamatos_idoszak2 nem értelmezhető dátumként ({1})", rdr["bizonylatszam"].ToString(), rdr["folyamatos_idoszak2"].ToString()));
                        }

                        InvoiceData invoiceData = new InvoiceData();
                        invoiceData.invoiceNumber = rdr["bizonylatszam"].ToString().Trim();
                        invoiceData.invoiceIssueDate = _kelte;
                        invoiceData.invoiceMain = new InvoiceMainType();

                        List<InvoiceType> invoiceTypes = new List<InvoiceType>();
                        // Both helpers only read columns of rdr's current row and do not advance
                        // the reader.
                        InvoiceHeadType head = new InvoiceHeadType { supplierInfo = GetSupplierInfoType(rdr, tulajdonos), customerInfo = GetCustomerInfoType(rdr) };

                        // paymentMethod triggers a further query through FizetesmodFajta. The
                        // delivery date and the accounting delivery date both come from
                        // telj_datum, the payment date from fiz_hatarido, and the appearance is
                        // always PAPER.
                        head.invoiceDetail = new InvoiceDetailType
                        {
                            invoiceCategory = gyujtoszamla_e ? InvoiceCategoryType.AGGREGATE : InvoiceCategoryType.NORMAL,
                            invoiceDeliveryDate = _fizTeljesites,
                            invoiceAccountingDeliveryDate = _fizTeljesites,
                            invoiceAccountingDeliveryDateSpecified = true,
                            currencyCode = rdr["deviza_nev"].ToString(),
                            selfBillingIndicator = false,
                            paymentMethod = FendalorData.FizetesmodFajta(pc, rdr["fizetesmod_kod"].ToString()),
                            paymentMethodSpecified = true,
                            paymentDate = _fizHatarido,
                            paymentDateSpecified = true,
                            invoiceAppearance = InvoiceAppearanceType.PAPER,
                            exchangeRate = Decimal.Parse(rdr["deviza_arfolyam"].ToString())
                        };
                        // Each Specified flag follows its value, so a false indicator is omitted
                        // from the XML rather than written as false.
                        head.invoiceDetail.cashAccountingIndicator = tulajdonos.szvt_tv_szerinti_telj == 1;
                        head.invoiceDetail.cashAccountingIndicatorSpecified = tulajdonos.szvt_tv_szerinti_telj == 1;
                        head.invoiceDetail.smallBusinessIndicator = tulajdonos.kisadozo == 1;
                        head.invoiceDetail.smallBusinessIndicatorSpecified = tulajdonos.kisadozo == 1;
                        if (folyamatos)
                        {
                            head.invoiceDetail.invoiceDeliveryPeriodStart = _folyamatos1;
                            head.invoiceDetail.invoiceDeliveryPeriodEnd = _folyamatos2;
                            head.invoiceDetail.invoiceDeliveryPeriodStartSpecified = true;
                            head.invoiceDetail.invoiceDeliveryPeriodEndSpecified = true;
                            head.invoiceDetail.periodicalSettlement = true;
                            head.invoiceDetail.periodicalSettlementSpecified = true;
                        }

                        // tetel_count, sentInvoices, sztornoKod, foSzamlaSzamlaszam and
                        // foSzamlaSzamlainfoPD keep their zero or empty start values unless the
                        // header links to another invoice.
                        Int32 tetel_count = 0;
                        // The szamla queries coalesce this column to 0; the default schema reads
                        // it directly from raktar_mozgas_fej.
                        Int32 sztornozott_bizonylat_kod = Int32.Parse(rdr["sztornozott_bizonylat_kod"].ToString());
                        Int32 forras_bizonylat_kod;
                        // A source link counts only for kinds 5, 16 and 18; any other kind is
                        // treated as no link. The non-short-circuit | evaluates all three parses.
                        if ((Int32.Parse(rdr["forras_bizonylat_fajta"].ToString()) == 5 | Int32.Parse(rdr["forras_bizonylat_fajta"].ToString()) == 16 | Int32.Parse(rdr["forras_bizonylat_fajta"].ToString()) == 18))
                        {
                            forras_bizonylat_kod = Int32.Parse(rdr["forras_bizonylat_kod"].ToString());
                        }
                        else
                        {
                            forras_bizonylat_kod = 0;
                        }

                        Int32 originalSize = 0;
                        Int32 foSzamlaSzamlainfoPD = 0;
                        Int32 sztornoKod = 0;
                        Int32 sentInvoices = 0;
                        string foSzamlaSzamlaszam = string.Empty;
                        // Chain handling. It finds the chain's first invoice, counts the invoices
                        // already submitted in the chain to get the modification index and the
                        // number of lines already reported, and reads the first invoice's number
                        // and submission count for the reference block.
                        if (sztornozott_bizonylat_kod > 0 || forras_bizonylat_kod > 0)
                        {
                            using (NpgsqlConnection chainConn = new NpgsqlConnection(pc.GetConnectionString()))
                            {
                                chainConn.Open();
                                // The loop body runs once, because the break after the number
                                // lookup leaves it unconditionally.
                                while (true)
                                {
                                    // The walk starts from the current header kodszam, so the
                                    // first invoice is reached even through several stornos or
                                    // modifications.
                                    Int32 foszamlaKod = foszamla_kereso(pc, kodszam);
                                    TalaltSzamlak kuldottBizonylatok = bekuldott_bizonylatok(pc, foszamlaKod);
                                    tetel_count = kuldottBizonylatok.SorokSzama;
                                    // modificationIndex is the number of submitted invoices in the
                                    // chain, with a floor of 1. For example, if only the original
                                    // has been submitted it is 1; the original plus one submitted
                                    // modification gives 2.
                                    if (kuldottBizonylatok.Szamlak >= 1)
                                    {
                                        sentInvoices = kuldottBizonylatok.Szamlak;
                                    }
                                    else
                                    {
                                        sentInvoices = 1;
                                    }

                                    sztornoKod = sztornozott_bizonylat_kod;
                                    Int32 fejkodszam;
                                    if (sztornozott_bizonylat_kod != 0)
                                    {
                                        fejkodszam = sztornozott_bizonylat_kod;
                                    }
                                    else
                                    {
                                        fejkodszam = forras_bizonylat_kod;
                                    }

                                    // Reads the first invoice's number and its count of
                                    // nav_invoices rows. The LEFT JOIN keeps the row with a count
                                    // of 0 when that invoice was never submitted.
                                    using (NpgsqlConnection foszamlaConn = new NpgsqlConnection(pc.GetConnectionString()))
                                    {
                                        foszamlaConn.Open();
                                        NpgsqlCommand foszamlaCmd;
                                        if (pc.MainProgramName == "Ber_Szamla")
                                            foszamlaCmd = new NpgsqlCommand(@"SELECT szamla_bizonylatszam as bizonylatszam, COUNT(ni.*) as kuldott
                                                     FROM szamla rmf 
                                                    LEFT JOIN nav_invoices ni ON ni.fej_kod = rmf.kod
                                                    WHERE rmf.kod = :fejKod
                                                    GROUP BY 1", foszamlaConn);
                                        else if (pc.MainProgramName == "TH_Szamla")
                                            foszamlaCmd = new NpgsqlCommand(@"SELECT szamla_bizonylatszam as bizonylatszam, COUNT(ni.*) as kuldott
                                                     FROM szamla rmf 
                                                    LEFT JOIN nav_invoices ni ON ni.fej_kod = rmf.kod
                                                    WHERE rmf.kod = :fejKod
                                                    GROUP BY 1", foszamlaConn);
                                        else foszamlaCmd = new NpgsqlCommand(@"SELECT bizonylatszam, COUNT(ni.*) as kuldott
                                                     FROM raktar_mozgas_fej rmf 
                                                    LEFT JOIN nav_invoices ni ON ni.fej_kod = rmf.kod
                                                    WHERE rmf.kod = :fejKod
                                                    GROUP BY 1", foszamlaConn);
                                        foszamlaCmd.Parameters.AddWithValue("fejKod", foszamlaKod);
                                        using (NpgsqlDataReader foszamlaRdr = foszamlaCmd.ExecuteReader())
                                        {
                                            if (foszamlaRdr.Read())
                                            {
                                                foSzamlaSzamlaszam = foszamlaRdr["bizonylatszam"].ToString().Trim();
                                                // A count of 0 sets modifyWithoutMaster below,
                                                // marking a reference to a first invoice that was
                                                // never submitted.
                                                foSzamlaSzamlainfoPD = Int32.Parse(foszamlaRdr["kuldott"].ToString());
                                            }
                                        }

                                        break;
                                    }
                                }
                            }
                        }

                        // originalSize starts at the number of lines already submitted in the
                        // chain; each new line's reference number continues after it.
                        originalSize = tetel_count;
                        InvoiceReferenceType invoiceReferenceType = null;
                        // sztornoKod is non-zero only when a storno link was found above. When
                        // both links exist, the MODIFY block runs last and its operation wins;
                        // both blocks build the same reference fields.
                        if (sztornoKod != 0)
                        {
                            operation = ManageInvoiceOperationType.STORNO;
                            originalSize = tetel_count;
                            invoiceReferenceType = new InvoiceReferenceType { originalInvoiceNumber = foSzamlaSzamlaszam, modifyWithoutMaster = (foSzamlaSzamlainfoPD == 0), modificationIndex = sentInvoices };
                        }

                        if (forras_bizonylat_kod != 0)
                        {
                            operation = ManageInvoiceOperationType.MODIFY;
                            originalSize = tetel_count;
                            invoiceReferenceType = new InvoiceReferenceType { originalInvoiceNumber = foSzamlaSzamlaszam, modifyWithoutMaster = (foSzamlaSzamlainfoPD == 0), modificationIndex = sentInvoices };
                        }

                        Int64 tetelCount = SzamlaTetelek(pc, kodszam);

                        // Lines are read on a separate connection while rdr stays open on conn.
                        using (NpgsqlConnection lineConn = new NpgsqlConnection(pc.GetConnectionString()))
                        {
                            lineConn.Open();
                            NpgsqlCommand lineCmd;

                            // The TH_Szamla line query sets every line type to 0 and every
                            // product-fee column to 0 or '', so its lines become SERVICE lines
                            // with SZJ codes and carry no fees. mee_kod is found in szlaszov
                            // through the unit name, and MennyisegiEgyseg then reads szlaszov by
                            // that key.
                            if (pc.MainProgramName == "TH_Szamla")
                                lineCmd = new NpgsqlCommand(@"SELECT rm.tetel_kod as kod, rm.tetel_mennyiseg as mennyiseg, 0 as termekdij_aktiv, 
                                rm.tetel_osszeg as netto_arbevetel, rm.tetel_osszeg as netto_arbevetel_huf, 
                                rm.tetel_osszeg + rm.tetel_afa as brutto_arbevetel_huf, rm.tetel_osszeg + rm.tetel_afa as brutto_arbevetel, 0 as tetel_tipus,
                                rm.tetel_egysegar as netto_egysegar, rm.tetel_egysegar as netto_egysegar_huf, rm.fej_kod, 0 as mennyiseg_szamlazva,
                                '' as szallito_szama, 0 as szallitos_tetel_kod, 0 as csak_fobizonylat_tetel, 0 as netto_osszeg_huf,
                                (SELECT key FROM szlaszov WHERE szlaszov.mee = rm.tetel_meenev LIMIT 1) as mee_kod,
                                '' as eredeti_szallito_telj_datum, 0 as termekdij_ft_kg, 0 as egyedi_67_netto_suly, 0 as termekdij_kod,  
                                rm.tetel_afa as afa_arbevetel_huf, '' as atvallalas_kod, 0 as atvallalt_osszeg,
                                rm.tetel_afa as afa_arbevetel, 0 as forditott_adozas, '' as ekaer_szam,
                                rm.tetel_csoportnev as nev, '' as sor2, '' as sor3, '' as sor4, rm.tetel_tetelazon as tetel_azonosito_kod, rm.tetel_meenev as mee, '' as afa_leiras, 
                                rm.tetel_csoportnev as nev_teljes, '' as szoveges_kod,
                                rm.tetel_afakulcs as AFA_szazalek, 0 as AFA_mentes, 0 as targyi_adomentes, sign(rm.tetel_osszeg) as elojel,
                                0 as eus_tagorszagbeli_ertekesiteshez, 0 as harmadik_orszagbeli_ertekesiteshez_am
                                    FROM tetel rm
                                    WHERE rm.fej_kod = :kod", lineConn);
                            else if (pc.MainProgramName == "Ber_Szamla")
                            {
                                // Same reason as the header update: tetel_osszeg plus a NULL
                                // tetel_afa would make the gross column NULL. This also writes to
                                // the tetel table.
                                NpgsqlCommand cmdUpdate = new NpgsqlCommand(@"UPDATE tetel
                                            SET tetel_afa = 0
                                           WHERE (tetel_afa is null) and (tetel_szamla_kod = :kod)", lineConn);
                                cmdUpdate.Parameters.AddWithValue("kod", kodszam);
                                cmdUpdate.ExecuteNonQuery();

                                lineCmd = new NpgsqlCommand(@"SELECT rm.tetel_szolgtetel as kod, rm.tetel_mennyiseg as mennyiseg, 0 as termekdij_aktiv, 
                                rm.tetel_osszeg as netto_arbevetel, rm.tetel_osszeg as netto_arbevetel_huf, 
                                rm.tetel_osszeg + rm.tetel_afa as brutto_arbevetel_huf, rm.tetel_osszeg + rm.tetel_afa as brutto_arbevetel, 0 as tetel_tipus,
                                rm.tetel_egysegar as netto_egysegar, rm.tetel_egysegar as netto_egysegar_huf, rm.tetel_szamla_kod as fej_kod, 0 as mennyiseg_szamlazva,
                                '' as szallito_szama, 0 as szallitos_tetel_kod, 0 as csak_fobizonylat_tetel, 0 as netto_osszeg_huf,
                                (SELECT kod FROM szolgtetel WHERE szolgtetel.kod = rm.tetel_szolgtetel LIMIT 1) as mee_kod,
                                '' as eredeti_szallito_telj_datum, 0 as termekdij_ft_kg, 0 as egyedi_67_netto_suly, 0 as termekdij_kod,  
                                rm.tetel_afa as afa_arbevetel_huf, '' as atvallalas_kod, 0 as atvallalt_osszeg,
                                rm.tetel_afa as afa_arbevetel, 0 as forditott_adozas, '' as ekaer_szam,
                                rm.tetel_nev as nev, '' as sor2, '' as sor3, '' as sor4, rm.tetel_tetelazon as tetel_azonosito_kod, rm.tetel_meenev as mee, '' as afa_leiras, 
                                rm.tetel_nev as nev_teljes, '' as szoveges_kod,
                                rm.tetel_afakulcs as AFA_szazalek, 0 as AFA_mentes, 0 as targyi_adomentes, sign(rm.tetel_osszeg) as elojel,
                                0 as eus_tagorszagbeli_ertekesiteshez, 0 as harmadik_orszagbeli_ertekesiteshez_am
                                    FROM tetel rm
                                    WHERE rm.tetel_szamla_kod = :kod", lineConn);
                            }
                            else
                                lineCmd = new NpgsqlCommand(@"SELECT rm.kod, rm.mennyiseg, 
                                rm.netto_arbevetel, rm.termekdij_aktiv,  
                                rm.netto_arbevetel_huf, rm.brutto_arbevetel_huf, rm.brutto_arbevetel, rm.tetel_tipus,
                                rm.netto_egysegar, rm.netto_egysegar_huf, rm.fej_kod, rm.mennyiseg_szamlazva,
                                rm.szallito_szama, rm.szallitos_tetel_kod, rm.csak_fobizonylat_tetel, rm.mee_kod, 
                                rm.eredeti_szallito_telj_datum, rm.termekdij_ft_kg, rm.egyedi_67_netto_suly, rm.termekdij_kod, 
                                rm.brutto_arbevetel_huf - rm.netto_arbevetel_huf as afa_arbevetel_huf, rm.atvallalas_kod, rm.atvallalt_osszeg,
                                rm.brutto_arbevetel - rm.netto_arbevetel as afa_arbevetel, afa_kulcs.forditott_adozas, rm.ekaer_szam,
                                bsz.nev, bsz.sor2, bsz.sor3, bsz.sor4, bsz.tetel_azonosito_kod, bsz.mee, bsz.afa_leiras, bsz.nev_teljes, bsz.szoveges_kod,
                                afa_kulcs.afakulcs as AFA_szazalek, afa_kulcs.mentes as AFA_mentes, afa_kulcs.targyi_adomentes as targyi_adomentes, sign(rm.netto_arbevetel) as elojel,
                                afa_kulcs.eus_tagorszagbeli_ertekesiteshez as eus_tagorszagbeli_ertekesiteshez, afa_kulcs.harmadik_orszagbeli_ertekesiteshez_am as harmadik_orszagbeli_ertekesiteshez_am
                                    FROM raktar_mozgas rm, bizonylatszoveg bsz, afa_kulcs
                                    WHERE rm.kod = bsz.sor_kod
                                      AND rm.afakulcs = afa_kulcs.kod
                                      AND rm.fej_kod = :kod and fobizonylaton_nem_jelenik_meg = 0
                                    ORDER BY rm.afakulcs asc, rm.eredeti_szallito_telj_datum asc, sign(rm.netto_arbevetel) desc, rm.kod asc", lineConn);
                            // The default query keeps only lines with a bizonylatszoveg row and an
                            // afa_kulcs, and skips those flagged fobizonylaton_nem_jelenik_meg. It
                            // orders by VAT key, original delivery date, positive before negative
                            // amounts, and then code; lineNumber follows this order.
                            lineCmd.Parameters.AddWithValue("kod", kodszam);
                            List<LineType> Lines = new List<LineType>();
                            // sorszam is the 1-based line number written into lineNumber.
                            int sorszam = 0;
                            using (NpgsqlDataReader lineRdr = lineCmd.ExecuteReader())
                            {
                                while (lineRdr.Read())
                                {
                                    sorszam++;
                                    VatRateType lineVatRate = new VatRateType();
                                    // Picks the line's VAT rate in this order: reverse charge;
                                    // then afa_mentes 1, giving out of scope with case ATK; then a
                                    // zero percentage, giving an exemption; otherwise the
                                    // percentage divided by 100, so 27 becomes 0.27. The direct
                                    // casts to int expect integer columns, and the szamla queries
                                    // supply integer literals.
                                    if ((int)lineRdr["forditott_adozas"] == 1)
                                    {
                                        lineVatRate.ItemElementName = ItemChoiceType2.vatDomesticReverseCharge;
                                        lineVatRate.Item = true;
                                    }
                                    else
                                    {
                                        if ((int)lineRdr["afa_mentes"] == 1)
                                        {
                                            lineVatRate.ItemElementName = ItemChoiceType2.vatOutOfScope;
                                            lineVatRate.Item = new DetailedReasonType { @case = "ATK", reason = "ÁFA hatályán kívül" };
                                        }
                                        else
                                        {
                                            if (Decimal.Parse(lineRdr["afa_szazalek"].ToString()) == 0)
                                            {
                                                lineVatRate.ItemElementName = ItemChoiceType2.vatExemption;
                                                // The exemption case follows the first flag equal to
                                                // 1, checked in the order targyi_adomentes (TAM),
                                                // eus_tagorszagbeli_ertekesiteshez (KBAET),
                                                // harmadik_orszagbeli_ertekesiteshez_am (EAM). With
                                                // none set, it defaults to AAM.
                                                if (Decimal.Parse(lineRdr["targyi_adomentes"].ToString()) == 1)
                                                {
                                                    lineVatRate.Item = new DetailedReasonType { @case = "TAM", reason = "Tárgyi Adómentes" };
                                                }
                                                else if (Decimal.Parse(lineRdr["eus_tagorszagbeli_ertekesiteshez"].ToString()) == 1)
                                                {
                                                    lineVatRate.Item = new DetailedReasonType { @case = "KBAET", reason = "Áfa tv. 89. §" };
                                                }
                                                else if (Decimal.Parse(lineRdr["harmadik_orszagbeli_ertekesiteshez_am"].ToString()) == 1)
                                                {
                                                    lineVatRate.Item = new DetailedReasonType { @case = "EAM", reason = "Export értékesítés harmadik országba" };
                                                }
                                                else
                                                {
                                                    lineVatRate.Item = new DetailedReasonType { @case = "AAM", reason = "Alanyi adómentes" };
                                                }
                                            }
                                            else
                                            {
                                                lineVatRate.ItemElementName = ItemChoiceType2.vatPercentage;
                                                lineVatRate.Item = Decimal.Parse(lineRdr["afa_szazalek"].ToString()) / 100;
                                            }
                                        }
                                    }

                                    // etr_setinfo becomes true only in KerRend, when the line's
                                    // szallitos_tetel_kod points to a raktar_mozgas row whose
                                    // header has bizonylat_fajta 4. Together with gyujtoszamla_e,
                                    // it puts the delivery note number into conventionalLineInfo.
                                    bool etr_setinfo = false;
                                    // Keresni kell van-e felette az eloleg bizonylatnak szallito bizonylatszama
                                    if (pc.MainProgramName == "KerRend" && Int32.Parse(lineRdr["szallitos_tetel_kod"].ToString()) != 0)
                                    {
                                        using (NpgsqlConnection deliveryNoteConn = new NpgsqlConnection(pc.GetConnectionString()))
                                        {
                                            deliveryNoteConn.Open();
                                            NpgsqlCommand deliveryNoteCmd = new NpgsqlCommand(@"SELECT count(rm_sz.kod) as db
FROM raktar_mozgas rm_sz 
INNER JOIN raktar_mozgas_fej rmf_sz ON rmf_sz.kod = rm_sz.fej_kod AND rmf_sz.bizonylat_fajta = 4
WHERE rm_sz.kod = :kod", deliveryNoteConn);
                                            deliveryNoteCmd.Parameters.AddWithValue("kod", Int32.Parse(lineRdr["szallitos_tetel_kod"].ToString()));
                                            using (NpgsqlDataReader deliveryNoteRdr = deliveryNoteCmd.ExecuteReader())
                                            {
                                                if (deliveryNoteRdr.Read())
                                                {
                                                    etr_setinfo = Int32.Parse(deliveryNoteRdr["db"].ToString()) > 0;
                                                }
                                            }
                                        }
                                    }

                                    DateTime _etsnap;
                                    // The line's original delivery date. When it parses, an
                                    // aggregate invoice uses it as the line delivery date;
                                    // otherwise the header's telj_datum is used.
                                    bool tetelDatumOK = DateTime.TryParseExact(lineRdr["eredeti_szallito_telj_datum"].ToString().Replace(" ", ""), @"yyyy.MM.dd.H:mm:ss", null, System.Globalization.DateTimeStyles.None, out _etsnap);

                                    // The product code is normalised by ProductCodeValueModerate
                                    // and sent only if IsValidProductCode accepts the normalised
                                    // value; otherwise productCodes is null.
                                    string _tetel_azonosito_kod = ProductCodeValidator.ProductCodeValueModerate(lineRdr["Tetel_azonosito_kod"].ToString());
                                    bool _TetelazonositoValidated = ProductCodeValidator.IsValidProductCode(_tetel_azonosito_kod);

                                    LineModificationReferenceType LineModificationReference = null;
                                    // For a storno or modification, every new line is a CREATE
                                    // that refers to a line number after those already submitted.
                                    // For example, if the chain's submitted invoices hold 3 lines
                                    // in total, the first new line refers to "4" and the second to
                                    // "5". A new invoice's lines carry no reference.
                                    if (sztornoKod != 0 | forras_bizonylat_kod != 0)
                                    {
                                        originalSize = originalSize + 1;
                                        LineModificationReference = new LineModificationReferenceType
                                        {
                                            lineNumberReference = originalSize.ToString(),
                                            lineOperation = LineOperationType.CREATE
                                        };
                                    }

                                    // Product-fee data exists only in KerRend. productFeeStatus
                                    // becomes 1 when at least one raktar_mozgas_termekdij row
                                    // belongs to the line; otherwise the content and the clause
                                    // stay null.
                                    Int32 productFeeStatus = 0;
                                    List<ProductFeeDataType> _etrContent = new List<ProductFeeDataType>();
                                    ProductFeeClauseType _etrClause = new ProductFeeClauseType();
                                    if (pc.MainProgramName == "KerRend")
                                    {
                                        using (NpgsqlConnection feeConn = new NpgsqlConnection(pc.GetConnectionString()))
                                        {
                                            feeConn.Open();
                                            // Fee rows are read in kod order. Category "Csk" gives
                                            // CSK and any other text gives KT; unit "kg" gives KG
                                            // and any other unit gives DARAB.
                                            NpgsqlCommand feeCmd = new NpgsqlCommand(@"SELECT termek_kod_kategoria, termekdij_kod, mennyiseg, dijtetel_egysege, termekdij_dijtetele, termekdij_osszege, atvallalas_kod, atvallalt_osszeg
                                    FROM raktar_mozgas_termekdij rmt
                                    WHERE rmt.rm_kod = :rm_kod
                                    ORDER BY kod", feeConn);
                                            feeCmd.Parameters.AddWithValue("rm_kod", (int)lineRdr["kod"]);
                                            Int32 lastCnt = 0;
                                            using (NpgsqlDataReader feeRdr = feeCmd.ExecuteReader())
                                            {
                                                while (feeRdr.Read())
                                                {
                                                    lastCnt = lastCnt + 1;
                                                    _etrContent.Add(new ProductFeeDataType
                                                    {
                                                        productFeeCode = new ProductCodeType
                                                        {
                                                            productCodeCategory = (feeRdr["termek_kod_kategoria"].ToString() == "Csk") ? ProductCodeCategoryType.CSK : ProductCodeCategoryType.KT,
                                                            ItemElementName = ItemChoiceType1.productCodeValue,
                                                            Item = feeRdr["termekdij_kod"].ToString()
                                                        },
                                                        productFeeQuantity = Decimal.Parse(feeRdr["mennyiseg"].ToString()),
                                                        productFeeMeasuringUnit = (feeRdr["dijtetel_egysege"].ToString() == "kg") ? ProductFeeMeasuringUnitType.KG : ProductFeeMeasuringUnitType.DARAB,
                                                        productFeeRate = Decimal.Parse(feeRdr["termekdij_dijtetele"].ToString()),
                                                        productFeeAmount = Decimal.Parse(feeRdr["termekdij_osszege"].ToString())
                                                    });
                                                }
                                            }

                                            // No fee rows: content and clause are nulled, so
                                            // obligatedForProductFee and its Specified flag are
                                            // false and no fee elements are written.
                                            if (lastCnt == 0)
                                            {
                                                productFeeStatus = 0;
                                                _etrContent = null;
                                                _etrClause = null;
                                            }
                                            else
                                            {
                                                productFeeStatus = 1;
                                                // A takeover clause is built only when
                                                // atvallalas_kod is non-empty. The code is matched
                                                // exactly against "01" and the listed "02_" codes,
                                                // and an unlisted code falls back to TKT_01.
                                                // takeoverAmount is marked specified only when it is
                                                // non-zero.
                                                if (lineRdr["atvallalas_kod"].ToString() != "")
                                                {
                                                    _etrClause = new ProductFeeClauseType
                                                    {
                                                        Item = new ProductFeeTakeoverDataType
                                                        {
                                                            takeoverReason = (lineRdr["atvallalas_kod"].ToString() == "01") ? TakeoverType.TKT_01 :
                                                            (lineRdr["atvallalas_kod"].ToString() == "02_aa") ? TakeoverType.TKT_02_AA :
                                                            (lineRdr["atvallalas_kod"].ToString() == "02_ab") ? TakeoverType.TKT_02_AB :
                                                            (lineRdr["atvallalas_kod"].ToString() == "02_b") ? TakeoverType.TKT_02_B :
                                                            (lineRdr["atvallalas_kod"].ToString() == "02_c") ? TakeoverType.TKT_02_C :
                                                            (lineRdr["atvallalas_kod"].ToString() == "02_d") ? TakeoverType.TKT_02_D :
                                                            (lineRdr["atvallalas_kod"].ToString() == "02_ea") ? TakeoverType.TKT_02_EA :
                                                            (lineRdr["atvallalas_kod"].ToString() == "02_eb") ? TakeoverType.TKT_02_EB :
                                                            (lineRdr["atvallalas_kod"].ToString() == "02_fa") ? TakeoverType.TKT_02_FA :
                                                            (lineRdr["atvallalas_kod"].ToString() == "02_fb") ? TakeoverType.TKT_02_FB :
                                                            (lineRdr["atvallalas_kod"].ToString() == "02_ga") ? TakeoverType.TKT_02_GA :
                                                            (lineRdr["atvallalas_kod"].ToString() == "02_gb") ? TakeoverType.TKT_02_GB : TakeoverType.TKT_01,
                                                            takeoverAmount = Decimal.Parse(lineRdr["atvallalt_osszeg"].ToString()),
                                                            takeoverAmountSpecified = (Decimal.Parse(lineRdr["atvallalt_osszeg"].ToString()) != 0) ? true : false
                                                        }
                                                    };
                                                }
                                                else
                                                {
                                                    _etrClause = null;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        productFeeStatus = 0;
                                        _etrContent = null;
                                        _etrClause = null;
                                    }

                                    // tetel_tipus 10 marks an advance, with payment data only when
                                    // szallitos_tetel_kod is non-zero. Types 0, 7, 9 and 11 are
                                    // SERVICE and all others PRODUCT; type 11 also sets
                                    // depositIndicator. The description prefers nev_teljes over
                                    // nev. MennyisegiEgyseg runs twice, and unitOfMeasureOwn
                                    // carries the mee text only when the unit maps to OWN. The
                                    // unit price rounds to 6 places and amounts to 2. Aggregate
                                    // invoices add the header exchange rate and a per-line
                                    // delivery date.
                                    Lines.Add(new LineType
                                    {
                                        lineNumber = sorszam.ToString(),
                                        lineModificationReference = LineModificationReference,
                                        advanceData = (Int32.Parse(lineRdr["tetel_tipus"].ToString()) == 10) ? new AdvanceDataType { advanceIndicator = true, advancePaymentData = (Int32.Parse(lineRdr["szallitos_tetel_kod"].ToString()) == 0) ? null : new AdvancePaymentDataType { advanceOriginalInvoice = lineRdr["szallito_szama"].ToString(), advancePaymentDate = Soltetor.OnlineSzamla.Data.V3.FendalorData.eloleg_tetel_fizetes_nap(pc, Int32.Parse(lineRdr["szallitos_tetel_kod"].ToString())), advanceExchangeRate = Soltetor.OnlineSzamla.Data.V3.FendalorData.eloleg_tetel_arfolyam(pc, Int32.Parse(lineRdr["szallitos_tetel_kod"].ToString())) } } : null,
                                        productCodes = (_TetelazonositoValidated ? new ProductCodeType[] { new ProductCodeType { ItemElementName = ItemChoiceType1.productCodeValue, Item = _tetel_azonosito_kod, productCodeCategory = Soltetor.OnlineSzamla.Data.V3.FendalorData.Tetel_fajta(Int32.Parse(lineRdr["tetel_tipus"].ToString())) } } : null),
                                        lineExpressionIndicator = true,
                                        lineNatureIndicator = ((Int32.Parse(lineRdr["tetel_tipus"].ToString()) == 0 | Int32.Parse(lineRdr["tetel_tipus"].ToString()) == 7 | Int32.Parse(lineRdr["tetel_tipus"].ToString()) == 9 | Int32.Parse(lineRdr["tetel_tipus"].ToString()) == 11) ? LineNatureIndicatorType.SERVICE : LineNatureIndicatorType.PRODUCT),
                                        lineDescription = string.IsNullOrEmpty(lineRdr["nev_teljes"].ToString()) ? lineRdr["nev"].ToString() : lineRdr["nev_teljes"].ToString(),
                                        quantity = Decimal.Parse(lineRdr["mennyiseg"].ToString()),
                                        quantitySpecified = true,
                                        unitOfMeasure = FendalorData.MennyisegiEgyseg(pc, Int32.Parse(lineRdr["mee_kod"].ToString())),
                                        unitOfMeasureSpecified = true,
                                        unitOfMeasureOwn = (FendalorData.MennyisegiEgyseg(pc, Int32.Parse(lineRdr["mee_kod"].ToString())) == UnitOfMeasureType.OWN ? lineRdr["mee"].ToString() : null),
                                        unitPrice = Math.Round(Decimal.Parse(lineRdr["netto_egysegar"].ToString()), 6),
                                        unitPriceSpecified = true,
                                        Item = new LineAmountsNormalType
                                        {
                                            lineNetAmountData = new LineNetAmountDataType { lineNetAmount = Math.Round(Decimal.Parse(lineRdr["netto_arbevetel"].ToString()), 2), lineNetAmountHUF = Math.Round(Decimal.Parse(lineRdr["netto_arbevetel_huf"].ToString()), 2) },
                                            lineVatRate = lineVatRate,
                                            lineVatData = new LineVatDataType { lineVatAmount = Math.Round(Decimal.Parse(lineRdr["afa_arbevetel"].ToString()), 2), lineVatAmountHUF = Math.Round(Decimal.Parse(lineRdr["afa_arbevetel_huf"].ToString()), 2) },
                                            lineGrossAmountData = new LineGrossAmountDataType { lineGrossAmountNormal = Math.Round(Decimal.Parse(lineRdr["brutto_arbevetel"].ToString()), 2), lineGrossAmountNormalHUF = Math.Round(Decimal.Parse(lineRdr["brutto_arbevetel_huf"].ToString()), 2) },
                                        },
                                        intermediatedService = false,
                                        aggregateInvoiceLineData = gyujtoszamla_e ? (!tetelDatumOK ? new AggregateInvoiceLineDataType { lineExchangeRate = Decimal.Parse(rdr["deviza_arfolyam"].ToString()), lineExchangeRateSpecified = true, lineDeliveryDate = _fizTeljesites } : new AggregateInvoiceLineDataType { lineExchangeRate = Decimal.Parse(rdr["deviza_arfolyam"].ToString()), lineExchangeRateSpecified = true, lineDeliveryDate = _etsnap }) : null,
                                        conventionalLineInfo = (etr_setinfo && gyujtoszamla_e) ? new ConventionalInvoiceInfoType { deliveryNotes = new string[] { lineRdr["szallito_szama"].ToString() } } : null,
                                        depositIndicator = Int32.Parse(lineRdr["tetel_tipus"].ToString()) == 11,
                                        obligatedForProductFee = (productFeeStatus == 1),
                                        obligatedForProductFeeSpecified = (productFeeStatus == 1),
                                        productFeeClause = _etrClause,
                                        lineProductFeeContent = _etrContent == null ? null : _etrContent.ToArray()
                                    });
                                }

                                // The product-fee summary totals the fee rows of all the header's
                                // lines. It is built only in KerRend and set to null when there
                                // are no rows.
                                ProductFeeSummaryType _summary_etr = new ProductFeeSummaryType();
                                int lastCntSummary = 0;
                                Decimal totalSummary = Decimal.Zero;
                                if (pc.MainProgramName == "KerRend")
                                {
                                    using (NpgsqlConnection feeSummaryConn = new NpgsqlConnection(pc.GetConnectionString()))
                                    {
                                        feeSummaryConn.Open();
                                        // Rows with the same category, code, unit and rate are
                                        // summed into one entry. For example, two lines each with
                                        // 2 kg of one code at one rate give a single 4 kg entry;
                                        // totalSummary adds up every entry's amount.
                                        NpgsqlCommand cmd_summary_etr = new NpgsqlCommand(@"SELECT rmt.termek_kod_kategoria, rmt.termekdij_kod, 
       rmt.dijtetel_egysege, rmt.termekdij_dijtetele, 
       SUM(rmt.mennyiseg) as mennyiseg, SUM(rmt.termekdij_osszege) as termekdij_osszege
    FROM raktar_mozgas rm
    INNER JOIN raktar_mozgas_termekdij rmt ON rmt.rm_kod = rm.kod
    WHERE fej_kod = :kod
    GROUP BY rmt.termek_kod_kategoria, rmt.termekdij_kod, rmt.dijtetel_egysege, rmt.termekdij_dijtetele", feeSummaryConn);
                                        cmd_summary_etr.Parameters.AddWithValue("kod", kodszam);

                                        List<ProductFeeDataType> _etrSummaryData = new List<ProductFeeDataType>();
                                        using (NpgsqlDataReader rdr_summary_etr = cmd_summary_etr.ExecuteReader())
                                        {
                                            while (rdr_summary_etr.Read())
                                            {
                                                lastCntSummary = lastCntSummary + 1;
                                                _etrSummaryData.Add(new ProductFeeDataType
                                                {
                                                    productFeeCode = new ProductCodeType
                                                    {
                                                        productCodeCategory = (rdr_summary_etr["termek_kod_kategoria"].ToString() == "Csk") ? ProductCodeCategoryType.CSK : ProductCodeCategoryType.KT,
                                                        ItemElementName = ItemChoiceType1.productCodeValue,
                                                        Item = rdr_summary_etr["termekdij_kod"].ToString()
                                                    },
                                                    productFeeQuantity = Decimal.Parse(rdr_summary_etr["mennyiseg"].ToString()),
                                                    productFeeMeasuringUnit = (rdr_summary_etr["dijtetel_egysege"].ToString() == "kg") ? ProductFeeMeasuringUnitType.KG : ProductFeeMeasuringUnitType.DARAB,
                                                    productFeeRate = Decimal.Parse(rdr_summary_etr["termekdij_dijtetele"].ToString()),
                                                    productFeeAmount = Decimal.Parse(rdr_summary_etr["termekdij_osszege"].ToString())
                                                });
                                                totalSummary = totalSummary + Decimal.Parse(rdr_summary_etr["termekdij_osszege"].ToString());
                                            }
                                        }

                                        _summary_etr.productFeeData = _etrSummaryData.ToArray();
                                    }
                                }

                                if (lastCntSummary == 0)
                                {
                                    _summary_etr = null;
                                }
                                else
                                {
                                    // With at least one entry, the operation is always DEPOSIT and
                                    // productChargeSum is the total of the summed amounts.
                                    _summary_etr.productFeeOperation = ProductFeeOperationType.DEPOSIT;
                                    _summary_etr.productChargeSum = totalSummary;
                                }

                                // The summary always holds exactly one SummaryNormalType. Gross
                                // totals come straight from the header row, rounded to 2 places,
                                // not from the lines.
                                SummaryType summaryType = new SummaryType();
                                summaryType.Items = new SummaryNormalType[] { new SummaryNormalType() };
                                summaryType.summaryGrossData = new SummaryGrossDataType { invoiceGrossAmount = decimal.Round(Decimal.Parse(rdr["brutto_arbevetel_vegosszeg"].ToString()), 2), invoiceGrossAmountHUF = decimal.Round(Decimal.Parse(rdr["brutto_arbevetel_vegosszeg_huf"].ToString()), 2) };
                                var summaryNormal = summaryType.Items[0] as SummaryNormalType;
                                using (var con = new NpgsqlConnection(pc.GetConnectionString()))
                                {
                                    con.Open();
                                    NpgsqlCommand vatSummaryCmd;

                                    // Returns one VAT summary row per VAT key. The szamla schemas
                                    // use the line percentage as both key and rate, with every
                                    // special flag 0. The default schema wraps the afa_kulcs
                                    // attributes in MAX so they can appear in a query grouped by
                                    // rm.afakulcs. Net and VAT are rounded to 4 places in SQL, and
                                    // HUF values to 2.
                                    if (pc.MainProgramName == "TH_Szamla")
                                        vatSummaryCmd = new NpgsqlCommand(@"SELECT rm.tetel_afakulcs as afakulcs, rm.tetel_afakulcs as afa_szazalek,
                                          0 as afa_mentes, 0 as forditott_adozas, 0 as targyi_adomentes,
                                          0 as eus_tagorszagbeli_ertekesiteshez, 0 as harmadik_orszagbeli_ertekesiteshez_am, 
                                         round( CAST(SUM(rm.tetel_osszeg) as numeric), 2) as netto_arbevetel_huf,
                                         round( CAST(SUM(rm.tetel_osszeg) as numeric), 4) as netto_arbevetel,
                                         round( CAST(SUM(rm.tetel_afa) as numeric), 4) as afa_arbevetel,
                                         round( CAST(SUM(rm.tetel_afa) as numeric), 2) as afa_arbevetel_huf
                                    FROM tetel rm
                                    WHERE rm.fej_kod = :kod
                                    GROUP BY rm.tetel_afakulcs
                                    ORDER BY rm.tetel_afakulcs", con);
                                    else if (pc.MainProgramName == "Ber_Szamla")
                                        vatSummaryCmd = new NpgsqlCommand(@"SELECT rm.tetel_afakulcs as afakulcs, rm.tetel_afakulcs as afa_szazalek,
                                          0 as afa_mentes, 0 as forditott_adozas, 0 as targyi_adomentes,
                                          0 as eus_tagorszagbeli_ertekesiteshez, 0 as harmadik_orszagbeli_ertekesiteshez_am,  
                                         round( CAST(SUM(rm.tetel_osszeg) as numeric), 2) as netto_arbevetel_huf,
                                         round( CAST(SUM(rm.tetel_osszeg) as numeric), 4) as netto_arbevetel,
                                         round( CAST(SUM(rm.tetel_afa) as numeric), 4) as afa_arbevetel,
                                         round( CAST(SUM(rm.tetel_afa) as numeric), 2) as afa_arbevetel_huf   
                                    FROM tetel rm
                                    WHERE rm.tetel_szamla_kod = :kod
                                    GROUP BY rm.tetel_afakulcs
                                    ORDER BY rm.tetel_afakulcs", con);
                                    else vatSummaryCmd = new NpgsqlCommand(@"SELECT rm.afakulcs, MAX(afa_kulcs.afakulcs) as afa_szazalek, MAX(afa_kulcs.mentes) as afa_mentes,
                                         MAX(afa_kulcs.forditott_adozas) as forditott_adozas, MAX(afa_kulcs.targyi_adomentes) as targyi_adomentes,
                                         MAX(afa_kulcs.eus_tagorszagbeli_ertekesiteshez) as eus_tagorszagbeli_ertekesiteshez, 
                                         MAX(afa_kulcs.harmadik_orszagbeli_ertekesiteshez_am) as harmadik_orszagbeli_ertekesiteshez_am, 
                                         round( CAST( SUM(rm.netto_arbevetel) as numeric), 4) as netto_arbevetel,
                                         round( CAST( SUM(rm.netto_arbevetel_huf) as numeric), 2) as netto_arbevetel_huf,
                                         round( CAST( (SUM(rm.brutto_arbevetel) - SUM(rm.netto_arbevetel)) as numeric), 4) as afa_arbevetel,   
                                         round( CAST( (SUM(rm.brutto_arbevetel_huf) - SUM(rm.netto_arbevetel_huf)) as numeric), 2) as afa_arbevetel_huf 
                                    FROM raktar_mozgas rm, bizonylatszoveg bsz, afa_kulcs
                                    WHERE rm.kod = bsz.sor_kod
                                      AND rm.afakulcs = afa_kulcs.kod
                                      AND rm.fej_kod = :kod and fobizonylaton_nem_jelenik_meg = 0
                                    GROUP BY rm.afakulcs
                                    ORDER BY rm.afakulcs", con);
                                    vatSummaryCmd.Parameters.AddWithValue("kod", kodszam);
                                    List<SummaryByVatRateType> summaryByVatRateTypes = new List<SummaryByVatRateType>();
                                    using (NpgsqlDataReader vatSummaryRdr = vatSummaryCmd.ExecuteReader())
                                    {
                                        while (vatSummaryRdr.Read())
                                        {
                                            // Rows follow the same rate order as the lines. For
                                            // reverse-charge, out-of-scope and exempt rows, VAT is
                                            // written as 0 and gross equals net, whatever
                                            // afa_arbevetel holds.
                                            if ((int)vatSummaryRdr["forditott_adozas"] == 1)
                                            {
                                                summaryByVatRateTypes.Add(new SummaryByVatRateType { vatRate = new VatRateType { ItemElementName = ItemChoiceType2.vatDomesticReverseCharge, Item = true }, vatRateNetData = new VatRateNetDataType { vatRateNetAmount = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel"].ToString()), 6), vatRateNetAmountHUF = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel_huf"].ToString()), 6) }, vatRateVatData = new VatRateVatDataType { vatRateVatAmount = Decimal.Zero, vatRateVatAmountHUF = Decimal.Zero }, vatRateGrossData = new VatRateGrossDataType { vatRateGrossAmount = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel"].ToString()), 6), vatRateGrossAmountHUF = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel_huf"].ToString()), 6) } });
                                            }
                                            else
                                            {
                                                if ((int)vatSummaryRdr["afa_mentes"] == 1)
                                                {
                                                    summaryByVatRateTypes.Add(new SummaryByVatRateType { vatRate = new VatRateType { ItemElementName = ItemChoiceType2.vatOutOfScope, Item = new DetailedReasonType { @case = "ATK", reason = "ÁFA hatályán kívül" } }, vatRateNetData = new VatRateNetDataType { vatRateNetAmount = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel"].ToString()), 6), vatRateNetAmountHUF = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel_huf"].ToString()), 6) }, vatRateVatData = new VatRateVatDataType { vatRateVatAmount = Decimal.Zero, vatRateVatAmountHUF = Decimal.Zero }, vatRateGrossData = new VatRateGrossDataType { vatRateGrossAmount = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel"].ToString()), 6), vatRateGrossAmountHUF = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel_huf"].ToString()), 6) } });
                                                }
                                                else
                                                {
                                                    if (Decimal.Parse(vatSummaryRdr["afa_szazalek"].ToString()) == 0)
                                                    {
                                                        summaryByVatRateTypes.Add(new SummaryByVatRateType
                                                        {
                                                            vatRate = new VatRateType
                                                            {
                                                                ItemElementName = ItemChoiceType2.vatExemption,
                                                                Item = new DetailedReasonType { @case = (Decimal.Parse(vatSummaryRdr["targyi_adomentes"].ToString()) == 1) ? "TAM" : (Decimal.Parse(vatSummaryRdr["eus_tagorszagbeli_ertekesiteshez"].ToString()) == 1) ? "KBAET" : (Decimal.Parse(vatSummaryRdr["harmadik_orszagbeli_ertekesiteshez_am"].ToString()) == 1) ? "EAM" : "AAM", reason = (Decimal.Parse(vatSummaryRdr["targyi_adomentes"].ToString()) == 1) ? "Tárgyi Adómentes" : (Decimal.Parse(vatSummaryRdr["eus_tagorszagbeli_ertekesiteshez"].ToString()) == 1) ? "Áfa tv. 89. §" : (Decimal.Parse(vatSummaryRdr["harmadik_orszagbeli_ertekesiteshez_am"].ToString()) == 1) ? "Export értékesítés harmadik országba" : "Alanyi adómentes" }
                                                            },
                                                            vatRateNetData = new VatRateNetDataType { vatRateNetAmount = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel"].ToString()), 6), vatRateNetAmountHUF = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel_huf"].ToString()), 6) }, vatRateVatData = new VatRateVatDataType { vatRateVatAmount = Decimal.Zero, vatRateVatAmountHUF = Decimal.Zero }, vatRateGrossData = new VatRateGrossDataType { vatRateGrossAmount = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel"].ToString()), 6), vatRateGrossAmountHUF = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel_huf"].ToString()), 6) }
                                                        });
                                                    }
                                                    else
                                                    {
                                                        // Percentage rows take VAT from afa_arbevetel and
                                                        // compute gross as net plus VAT. For example, net
                                                        // 1000 and VAT 270 at 27 give rate 0.27 and gross
                                                        // 1270.
                                                        summaryByVatRateTypes.Add(new SummaryByVatRateType { vatRate = new VatRateType { ItemElementName = ItemChoiceType2.vatPercentage, Item = Decimal.Parse(vatSummaryRdr["afa_szazalek"].ToString()) / 100 }, vatRateNetData = new VatRateNetDataType { vatRateNetAmount = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel"].ToString()), 6), vatRateNetAmountHUF = Math.Round(Decimal.Parse(vatSummaryRdr["netto_arbevetel_huf"].ToString()), 6) }, vatRateVatData = new VatRateVatDataType { vatRateVatAmount = Math.Round(Decimal.Parse(vatSummaryRdr["afa_arbevetel"].ToString()), 6), vatRateVatAmountHUF = Math.Round(Decimal.Parse(vatSummaryRdr["afa_arbevetel_huf"].ToString()), 6) }, vatRateGrossData = new VatRateGrossDataType { vatRateGrossAmount = Math.Round((Decimal.Parse(vatSummaryRdr["netto_arbevetel"].ToString()) + Decimal.Parse(vatSummaryRdr["afa_arbevetel"].ToString())), 6), vatRateGrossAmountHUF = Math.Round((Decimal.Parse(vatSummaryRdr["netto_arbevetel_huf"].ToString()) + Decimal.Parse(vatSummaryRdr["afa_arbevetel_huf"].ToString())), 6) } });
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // An invoice with no qualifying lines still gets one summary
                                    // entry at rate 0.27 with all amounts zero, so
                                    // summaryByVatRate is never empty.
                                    if (summaryByVatRateTypes.Count == 0)
                                    {
                                        summaryByVatRateTypes.Add(new SummaryByVatRateType { vatRate = new VatRateType { ItemElementName = ItemChoiceType2.vatPercentage, Item = 0.27M }, vatRateNetData = new VatRateNetDataType { vatRateNetAmount = Decimal.Zero, vatRateNetAmountHUF = Decimal.Zero }, vatRateVatData = new VatRateVatDataType { vatRateVatAmount = Decimal.Zero, vatRateVatAmountHUF = Decimal.Zero }, vatRateGrossData = new VatRateGrossDataType { vatRateGrossAmount = Decimal.Zero, vatRateGrossAmountHUF = Decimal.Zero } });
                                    }

                                    // Copies the list into the array the serializer expects,
                                    // keeping query order.
                                    summaryNormal.summaryByVatRate = new SummaryByVatRateType[summaryByVatRateTypes.Count];
                                    for (int i = 0; i < summaryByVatRateTypes.Count; i++)
                                    {
                                        summaryNormal.summaryByVatRate[i] = summaryByVatRateTypes[i];
                                    }

                                    // Invoice net and VAT totals come from the header row, rounded
                                    // to 2 places; they are not recomputed from the per-rate rows.
                                    summaryNormal.invoiceNetAmount = decimal.Round(Decimal.Parse(rdr["netto_arbevetel_vegosszeg"].ToString()), 2);
                                    summaryNormal.invoiceNetAmountHUF = decimal.Round(Decimal.Parse(rdr["netto_arbevetel_vegosszeg_huf"].ToString()), 2);
                                    summaryNormal.invoiceVatAmount = decimal.Round(Decimal.Parse(rdr["afa_arbevetel_vegosszeg"].ToString()), 2);
                                    summaryNormal.invoiceVatAmountHUF = decimal.Round(Decimal.Parse(rdr["afa_arbevetel_vegosszeg_huf"].ToString()), 2);
                                    con.Close();
                                }

                                // Without lines, invoiceLines and productFeeSummary are omitted.
                                // With lines, productFeeSummary is a one-element array whose
                                // element is null when no fee summary was built.
                                if (Lines.Count == 0)
                                {
                                    invoiceTypes.Add(new InvoiceType { invoiceHead = head, invoiceReference = invoiceReferenceType, invoiceSummary = summaryType });
                                }
                                else
                                {

                                    invoiceTypes.Add(new InvoiceType { invoiceHead = head, invoiceReference = invoiceReferenceType, invoiceLines = new LinesType { line = Lines.ToArray() }, productFeeSummary = new ProductFeeSummaryType[] { _summary_etr }, invoiceSummary = summaryType });
                                }

                                invoiceData.invoiceMain.Items = invoiceTypes.ToArray();
                            }
                        }

                        // FileMode.Create overwrites any existing file with that name.
                        var myXmlSerializer = new XmlSerializer(typeof(InvoiceData));
                        using (System.IO.FileStream myFileStream = new System.IO.FileStream(invoiceFileName, System.IO.FileMode.Create))
                        {
                            myXmlSerializer.Serialize(myFileStream, invoiceData);
                        }

                        // The written file is then processed in place by
                        // XMLModifier.ModifyXMLFile.
                        XMLModifier.ModifyXMLFile(invoiceFileName);
                    }
                }

                conn.Close();
            }
        }
    }
}
