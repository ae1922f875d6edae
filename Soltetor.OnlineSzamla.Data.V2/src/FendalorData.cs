/*
 * Builds the data for one stored invoice from PostgreSQL, serializes it to an XML file, and
 * reports whether the document creates, cancels or modifies an earlier one. Each database method
 * chooses one of three SQL variants by comparing PostgresConnection.MainProgramName with two
 * literal names, and every other value takes the third variant. SzamlaXMLGeneralasa drives the
 * work. It reads the header row, fills supplier, customer, payment, unit and product-code data
 * through the helper methods, and for a chained document walks to the root with foszamla_kereso
 * and counts accepted documents with bekuldott_bizonylatok. No static state is shared, and each
 * querying method opens and disposes its own connection.
 */
using System;
using Soltetor.Utils;
using Soltetor.OnlineSzamla.Communication.V2;
using System.IO;
using System.Xml.Serialization;
using Npgsql;
using System.Collections.Generic;
using System.Globalization;
using Soltetor.OnlineSzamla.Data.Base;

namespace Soltetor.OnlineSzamla.Data.V2
{
	/// <summary>
	/// Holds only static methods and no fields, so calls share nothing except the database reached
	/// through the PostgresConnection argument. The lookup helpers read that connection's
	/// MainProgramName on every call, so the generator and the helpers it calls always agree on
	/// which schema variant is used.
	/// </summary>
	public class FendalorData
	{
        /// <summary>
        /// Maps a stored payment-method code to a PaymentMethodType. The first two program variants
        /// read a name column and compare it as exact text, so case and accents must match; a found
        /// name outside the listed ones becomes TRANSFER. The third variant decides from flag
        /// columns. OTHER comes back only when no row exists, or when the third variant's flags
        /// match none of its cases. The code must be numeric for the last two variants, because
        /// int.Parse throws FormatException on text such as "" or "A1", and that exception leaves
        /// the caller too.
        /// </summary>
        public static Communication.V2.PaymentMethodType FizetesmodFajta(PostgresConnection pc, string fizmod_kod)
        {
            using (NpgsqlConnection npgsqlConnection = new NpgsqlConnection(pc.GetConnectionString()))
            {
                npgsqlConnection.Open();
                // The comparison is exact and ordinal, so a name that differs only in case, or a
                // null MainProgramName, falls through to the final else branch and its fizetesmod
                // table.
                if (pc.MainProgramName == "TH_Szamla")
                {
                    NpgsqlCommand npgsqlCommand = new NpgsqlCommand(
@"SELECT t_nev as nev FROM altkod WHERE t_elotag = '6' AND t_kod = :kod LIMIT 1"
                        , npgsqlConnection);
                    // In this variant the code is bound as a string, so non-numeric codes are
                    // allowed here. The query also limits rows to the t_elotag group '6'.
                    npgsqlCommand.Parameters.AddWithValue("kod", fizmod_kod);
                    using (NpgsqlDataReader npgsqlDataReader = npgsqlCommand.ExecuteReader())
                    {
                        if (npgsqlDataReader.Read())
                        {
                            // Each comparison is exact. For example, a stored name starting with a
                            // capital B instead of "bankkártyás befizetés" matches no case and
                            // reaches the final else, which gives TRANSFER, not CARD. Every row
                            // that is found therefore returns inside this block.
                            if (npgsqlDataReader["nev"].ToString() == "bankkártyás befizetés")
                                return Communication.V2.PaymentMethodType.CARD;
                            else if ((npgsqlDataReader["nev"].ToString() == "átutalás") || (npgsqlDataReader["nev"].ToString() == "csekk"))
                                return Communication.V2.PaymentMethodType.TRANSFER;
                            else if ((npgsqlDataReader["nev"].ToString() == "készpénz") || (npgsqlDataReader["nev"].ToString() == "pénztári befizetés") || (npgsqlDataReader["nev"].ToString() == "Pénzbeszedő"))
                                return Communication.V2.PaymentMethodType.CASH;
                            else
                                return Communication.V2.PaymentMethodType.TRANSFER;
                        }
                    }
                }
                else if (pc.MainProgramName == "Ber_Szamla")
                {
                    NpgsqlCommand npgsqlCommand = new NpgsqlCommand(
@"SELECT fizetesmod as nev FROM fizetesmodtorzs WHERE kod = :kod LIMIT 1"
                        , npgsqlConnection);
                    // The code must parse as an integer. For example, "12" binds as 12, while an
                    // empty string throws before any query runs.
                    npgsqlCommand.Parameters.AddWithValue("kod", int.Parse(fizmod_kod));
                    using (NpgsqlDataReader npgsqlDataReader = npgsqlCommand.ExecuteReader())
                    {
                        if (npgsqlDataReader.Read())
                        {
                            // This table's spellings differ from the previous variant ("Átutalás"
                            // is capitalized, and the collector name ends in "ô"). Any other name,
                            // including lower-case "átutalás", gives TRANSFER through the final
                            // else.
                            if (npgsqlDataReader["nev"].ToString() == "bankkártyás befizetés")
                                return Communication.V2.PaymentMethodType.CARD;
                            else if ((npgsqlDataReader["nev"].ToString() == "Átutalás") || (npgsqlDataReader["nev"].ToString() == "csekk"))
                                return Communication.V2.PaymentMethodType.TRANSFER;
                            else if ((npgsqlDataReader["nev"].ToString() == "Pénztár") || (npgsqlDataReader["nev"].ToString() == "Pénztár") || (npgsqlDataReader["nev"].ToString() == "Pénzbeszedô"))
                                return Communication.V2.PaymentMethodType.CASH;
                            else
                                return Communication.V2.PaymentMethodType.TRANSFER;
                        }
                    }
                }
                else
                {
                    NpgsqlCommand npgsqlCommand = new NpgsqlCommand(
@"SELECT * FROM fizetesmod WHERE kod = :kod LIMIT 1"
                        , npgsqlConnection);
                    npgsqlCommand.Parameters.AddWithValue("kod", int.Parse(fizmod_kod));
                    using (NpgsqlDataReader npgsqlDataReader = npgsqlCommand.ExecuteReader())
                    {
                        if (npgsqlDataReader.Read())
                        {
                            // The flags are tested in order, so a card flag of 1 wins even when
                            // keszpenzes is also 1. With bankkartya 0, keszpenzes 0 and
                            // halasztott_fizetesu 1 the result is TRANSFER. With all three at 0,
                            // nothing returns here and the method ends with OTHER. A NULL flag
                            // turns into "" and makes int.Parse throw.
                            if (int.Parse(npgsqlDataReader["bankkartya"].ToString()) == 1)
                                return Communication.V2.PaymentMethodType.CARD;
                            else if (int.Parse(npgsqlDataReader["keszpenzes"].ToString()) == 1)
                                return Communication.V2.PaymentMethodType.CASH;
                            else if (int.Parse(npgsqlDataReader["keszpenzes"].ToString()) == 0 && int.Parse(npgsqlDataReader["halasztott_fizetesu"].ToString()) == 1)
                                return Communication.V2.PaymentMethodType.TRANSFER;
                        }
                    }
                }
            }
            // Reached when the lookup finds no row, or when the third variant's flags fit none of
            // its tested combinations.
            return Communication.V2.PaymentMethodType.OTHER;
        }

        /// <summary>
        /// Maps a stored unit code to a UnitOfMeasureType. The nav_code column is preferred and
        /// matched after upper-casing. When it is empty or unknown, the unit's name is matched
        /// after lower-casing. Anything unmatched, and a missing row, give OWN, so the method never
        /// throws for unknown units. It can still throw on a failed connection or query.
        /// </summary>
        public static Communication.V2.UnitOfMeasureType MennyisegiEgyseg(PostgresConnection pc, int mee_kod)
        {
            using (NpgsqlConnection npgsqlConnection = new NpgsqlConnection(pc.GetConnectionString()))
            {
                npgsqlConnection.Open();
                NpgsqlCommand npgsqlCommand;
                // All three queries alias the unit name as nev and also return nav_code, so the
                // single reader block below serves every variant.
                if (pc.MainProgramName == "TH_Szamla")
                {
                    npgsqlCommand = new NpgsqlCommand(
@"SELECT mee as nev, nav_code FROM szlaszov WHERE key = :kod LIMIT 1"
                        , npgsqlConnection);
                }
                else if (pc.MainProgramName == "Ber_Szamla")
                {
                    npgsqlCommand = new NpgsqlCommand(
@"SELECT mee as nev, nav_code FROM szolgtetel WHERE kod = :kod LIMIT 1"
                        , npgsqlConnection);
                }
                else
                {
                    npgsqlCommand = new NpgsqlCommand(
@"SELECT lang_0000040e as nev, nav_code FROM mennyisegi_egyseg WHERE kod = :kod LIMIT 1"
                        , npgsqlConnection);
                }
                // The parameter is bound once, after the branch, because all three queries use the
                // same :kod placeholder.
                npgsqlCommand.Parameters.AddWithValue("kod", mee_kod);
                using (NpgsqlDataReader npgsqlDataReader = npgsqlCommand.ExecuteReader())
                {
                    if (npgsqlDataReader.Read())
                    {
                        // The stored code is upper-cased first, so "kwh" or "Kwh" still gives KWH.
                        // A NULL nav_code reads as "" and goes to the name-based fallback in the
                        // default case.
                        switch (npgsqlDataReader["nav_code"].ToString().ToUpper())
                        {
                            case "PIECE":
                                return Communication.V2.UnitOfMeasureType.PIECE;
                            case "KILOGRAM":
                                return Communication.V2.UnitOfMeasureType.KILOGRAM;
                            case "TON":
                                return Communication.V2.UnitOfMeasureType.TON;
                            case "KWH":
                                return Communication.V2.UnitOfMeasureType.KWH;
                            case "DAY":
                                return Communication.V2.UnitOfMeasureType.DAY;
                            case "HOUR":
                                return Communication.V2.UnitOfMeasureType.HOUR;
                            case "MINUTE":
                                return Communication.V2.UnitOfMeasureType.MINUTE;
                            case "MONTH":
                                return Communication.V2.UnitOfMeasureType.MONTH;
                            case "LITER":
                                return Communication.V2.UnitOfMeasureType.LITER;
                            case "KILOMETER":
                                return Communication.V2.UnitOfMeasureType.KILOMETER;
                            case "CUBIC_METER":
                                return Communication.V2.UnitOfMeasureType.CUBIC_METER;
                            case "METER":
                                return Communication.V2.UnitOfMeasureType.METER;
                            case "LINEAR_METER":
                                return Communication.V2.UnitOfMeasureType.LINEAR_METER;
                            case "CARTON":
                                return Communication.V2.UnitOfMeasureType.CARTON;
                            case "PACK":
                                return Communication.V2.UnitOfMeasureType.PACK;
                            default:
                                // Fallback on the unit's display name. For example, an empty
                                // nav_code with a name of "Db" lower-cases to "db" and gives
                                // PIECE. "m2" and any unlisted name give OWN.
                                switch (npgsqlDataReader["nev"].ToString().ToLower())
                                {
                                    case "db":
                                        return Communication.V2.UnitOfMeasureType.PIECE;
                                    case "kg":
                                        return Communication.V2.UnitOfMeasureType.KILOGRAM;
                                    case "t":
                                        return Communication.V2.UnitOfMeasureType.TON;
                                    case "kwh":
                                        return Communication.V2.UnitOfMeasureType.KWH;
                                    case "nap":
                                        return Communication.V2.UnitOfMeasureType.DAY;
                                    case "h":
                                        return Communication.V2.UnitOfMeasureType.HOUR;
                                    case "perc":
                                        return Communication.V2.UnitOfMeasureType.MINUTE;
                                    case "hó":
                                        return Communication.V2.UnitOfMeasureType.MONTH;
                                    case "l":
                                        return Communication.V2.UnitOfMeasureType.LITER;
                                    case "km":
                                        return Communication.V2.UnitOfMeasureType.KILOMETER;
                                    case "m2":
                                        return Communication.V2.UnitOfMeasureType.OWN;
                                    case "m":
                                        return Communication.V2.UnitOfMeasureType.METER;
                                    case "fm":
                                        return Communication.V2.UnitOfMeasureType.LINEAR_METER;
                                    case "dob":
                                        return Communication.V2.UnitOfMeasureType.CARTON;
                                    case "cs":
                                        return Communication.V2.UnitOfMeasureType.PACK;
                                    default:
                                        return Communication.V2.UnitOfMeasureType.OWN;
                                }
                        }
                    }
                }
            }
            // Only reached when no row matched the code, because every path inside the read block
            // returns.
            return Communication.V2.UnitOfMeasureType.OWN;
        }

        /// <summary>
        /// Pure mapping of an item type number to a product-code category. Types 0, 6 and 8 give
        /// SZJ, types 1 to 5 and 7 give VTSZ, and every other value, including negatives, 9, 10 and
        /// 11, gives OTHER. For example, type 4 gives VTSZ. The generator calls this only when a
        /// product code passed validation.
        /// </summary>
        public static Communication.V2.ProductCodeCategoryType Tetel_fajta(int tetel_tipus)
        {
            if(tetel_tipus==0 || tetel_tipus==6 ||tetel_tipus==8)
                return Communication.V2.ProductCodeCategoryType.SZJ;
            else if((tetel_tipus >= 1 && tetel_tipus <= 5) || tetel_tipus==7)
                return Communication.V2.ProductCodeCategoryType.VTSZ;
            else
                return Communication.V2.ProductCodeCategoryType.OTHER;
        }

        /// <summary>
        /// Returns the code of the document that the given header directly refers to, or 0 when it
        /// refers to none or has no row. In the first two variants only a cancellation link exists:
        /// the referenced document is found by matching its number against szamla_sztornobizonylat
        /// when szamla_sztornozo is true, and the source columns are the constants 0 and 5. In the
        /// third variant the cancelled code and the source code come from stored columns.
        /// </summary>
        public static int elozmenyszamla_kereso(PostgresConnection pc,int fej_kod)
        {
            int kereso = 0;
            NpgsqlCommand npgsqlCommand;
            using (NpgsqlConnection npgsqlConnection = new NpgsqlConnection(pc.GetConnectionString()))
            {
                npgsqlConnection.Open();
                if (pc.MainProgramName == "Ber_Szamla")
                {
                    npgsqlCommand = new NpgsqlCommand(
                        @"SELECT(SELECT kod FROM szamla WHERE szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat AND rmf.szamla_sztornozo = True) as sztornozott_bizonylat_kod, 0 as forras_bizonylat_kod, 5 as forras_bizonylat_fajta
                                                                      FROM szamla rmf
                                                                     WHERE rmf.kod = :fejKod", npgsqlConnection);
                }
                else if (pc.MainProgramName == "TH_Szamla")
                {
                    npgsqlCommand = new NpgsqlCommand(
                        @"SELECT(SELECT kod FROM szamla WHERE szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat AND rmf.szamla_sztornozo = True) as sztornozott_bizonylat_kod, 0 as forras_bizonylat_kod, 5 as forras_bizonylat_fajta
                                                                      FROM szamla rmf
                                                                     WHERE rmf.kod = :fejKod", npgsqlConnection);
                }
                else
                {
                    npgsqlCommand = new NpgsqlCommand(
                        @"SELECT rmf.sztornozott_bizonylat_kod, rmf.forras_bizonylat_kod, rmf.forras_bizonylat_fajta
                                                                      FROM raktar_mozgas_fej rmf 
                                                                     WHERE rmf.kod = :fejKod", npgsqlConnection);
                }
                npgsqlCommand.Parameters.AddWithValue("fejKod", fej_kod);
                using (NpgsqlDataReader npgsqlDataReader = npgsqlCommand.ExecuteReader())
                {
                    if (npgsqlDataReader.Read())
                    {
                        int sztornozottKod;
                        // TryParse is used because the cancellation subquery yields NULL when
                        // nothing matches, and NULL reads as "", which becomes 0 here.
                        if (!int.TryParse(npgsqlDataReader["sztornozott_bizonylat_kod"].ToString(),out sztornozottKod))
                            sztornozottKod = 0;

                        if (sztornozottKod != 0)
                        {
                            kereso = sztornozottKod;
                        }
                        // This check runs after the cancellation check, so when both links are set
                        // the source document wins. For example, with sztornozott 40, forras_kod
                        // 35 and fajta 5, the result is 35. With fajta 3 it stays 40. Unlike the
                        // cancelled code, these columns go through int.Parse, so a NULL there
                        // throws.
                        if (int.Parse(npgsqlDataReader["forras_bizonylat_kod"].ToString()) != 0 && int.Parse(npgsqlDataReader["forras_bizonylat_fajta"].ToString()) == 5)
                        {
                            kereso = int.Parse(npgsqlDataReader["forras_bizonylat_kod"].ToString());
                        }
                    }
                }
            }
            return kereso;
        }

        /// <summary>
        /// Follows the predecessor links from elozmenyszamla_kereso until a lookup returns 0, and
        /// returns the last non-zero code reached, which is the root of the chain. For example, 50
        /// pointing to 45, 45 pointing to 30, and 30 pointing to nothing gives 30. A header with no
        /// predecessor returns itself. Each step opens a fresh connection, and the loop ends only
        /// when a lookup returns 0.
        /// </summary>
        public static int foszamla_kereso(PostgresConnection pc, int fej_kod)
        {
            int aktualisKod = fej_kod;
            // addig keresem, amíg el nem jutok a főszámláig
            for (; ; )
            {
                int elozmenyKod = elozmenyszamla_kereso(pc, aktualisKod);
                if (elozmenyKod != 0)
                {
                    aktualisKod = elozmenyKod;
                }
                else
                    break;
            }
            return aktualisKod;
        }

        /// <summary>
        /// Counts the documents in the chain under a root header that have a nav_invoices row with
        /// status 'DONE', together with their line counts. The INNER JOIN drops every header
        /// without such a row. For the szamla variants the union covers the root and documents
        /// linked through szamla_sztornobizonylat up to three levels below it. For
        /// raktar_mozgas_fej it covers the root, its cancellations and its source-5 modifications,
        /// then cancellations of those, then cancellations of those cancellations. The root's own
        /// row appears only if it was accepted itself.
        /// </summary>
        public static talalt_szamlak bekuldott_bizonylatok(PostgresConnection pc, int fej_kod)
        {
            // All three counters start at zero, so an empty result gives szamlak 0, which the
            // generator treats as "nothing accepted yet".
            talalt_szamlak szamlaBizonylatok = new talalt_szamlak();
            szamlaBizonylatok.szamlak = 0;
            szamlaBizonylatok.sorokszama = 0;
            szamlaBizonylatok.utolsoSorokszama = 0;
            // Megvizsgálom, hogy elküldte e a fejet, ezgekkel a fejekkel kapcsolatos sorokat már nem tudom beküldeni
            using (NpgsqlConnection npgsqlConnection = new NpgsqlConnection(pc.GetConnectionString()))
            {
                npgsqlConnection.Open();
                NpgsqlCommand npgsqlCommand;
                if (pc.MainProgramName == "Ber_Szamla")
                {
                    npgsqlCommand = new NpgsqlCommand(
                        @"SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf
                       LEFT JOIN tetel rm ON rm.tetel_bizonylatszam = rmf.szamla_bizonylatszam 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       WHERE rmf.kod = :fej_kod
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf
                       LEFT JOIN tetel rm ON rm.tetel_bizonylatszam = rmf.szamla_bizonylatszam 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       WHERE rmf.szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod)
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf 
                       LEFT JOIN tetel rm ON rm.tetel_bizonylatszam = rmf.szamla_bizonylatszam 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       INNER JOIN (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod)) data ON rmf.szamla_sztornobizonylat = data.szamla_bizonylatszam
                      GROUP BY rmf.kod    
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf 
                       LEFT JOIN tetel rm ON rm.tetel_bizonylatszam = rmf.szamla_bizonylatszam 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       INNER JOIN (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat in (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod))) data ON rmf.szamla_sztornobizonylat = data.szamla_bizonylatszam
                      GROUP BY rmf.kod", npgsqlConnection);
                }
                else if (pc.MainProgramName == "TH_Szamla")
                {
                    npgsqlCommand = new NpgsqlCommand(
                        @"SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf
                       LEFT JOIN tetel rm ON rm.fej_kod = rmf.kod
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       WHERE rmf.kod = :fej_kod
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf
                       LEFT JOIN tetel rm ON rm.fej_kod = rmf.kod
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       WHERE rmf.szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod)
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf 
                       LEFT JOIN tetel rm ON rm.fej_kod = rmf.kod
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       INNER JOIN (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod)) data ON rmf.szamla_sztornobizonylat = data.szamla_bizonylatszam
                      GROUP BY rmf.kod    
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM szamla rmf 
                       LEFT JOIN tetel rm ON rm.fej_kod = rmf.kod
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       INNER JOIN (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat in (SELECT szamla_bizonylatszam FROM szamla WHERE szamla_sztornobizonylat = (SELECT szamla_bizonylatszam FROM szamla WHERE szamla.kod = :fej_kod))) data ON rmf.szamla_sztornobizonylat = data.szamla_bizonylatszam
                      GROUP BY rmf.kod", npgsqlConnection);
                }
                else
                {
                    npgsqlCommand = new NpgsqlCommand(
                       @"SELECT rmf.kod, COUNT(rm.*) as cnt FROM raktar_mozgas_fej rmf
                       LEFT JOIN raktar_mozgas rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       WHERE rmf.kod = :fej_kod
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM raktar_mozgas_fej rmf
                       LEFT JOIN raktar_mozgas rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       WHERE rmf.sztornozott_bizonylat_kod = :fej_kod
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM raktar_mozgas_fej rmf
                       LEFT JOIN raktar_mozgas rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       WHERE (rmf.forras_bizonylat_kod = :fej_kod and rmf.forras_bizonylat_fajta = 5)
                      GROUP BY rmf.kod
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM raktar_mozgas_fej rmf 
                       LEFT JOIN raktar_mozgas rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       INNER JOIN (SELECT kod FROM raktar_mozgas_fej WHERE sztornozott_bizonylat_kod = :fej_kod
                                   UNION
                                   SELECT kod FROM raktar_mozgas_fej WHERE (forras_bizonylat_kod = :fej_kod and forras_bizonylat_fajta = 5)) data ON rmf.sztornozott_bizonylat_kod = data.kod
                      GROUP BY rmf.kod    
                      UNION
                      SELECT rmf.kod, COUNT(rm.*) as cnt FROM raktar_mozgas_fej rmf 
                       LEFT JOIN raktar_mozgas rm ON rm.fej_kod = rmf.kod 
                       INNER JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE' 
                       INNER JOIN (SELECT kod FROM raktar_mozgas_fej WHERE sztornozott_bizonylat_kod in (SELECT kod FROM raktar_mozgas_fej WHERE sztornozott_bizonylat_kod = :fej_kod
	                                                                                                     UNION
                                                                                                         SELECT kod FROM raktar_mozgas_fej WHERE (forras_bizonylat_kod = :fej_kod and forras_bizonylat_fajta = 5))) data ON rmf.sztornozott_bizonylat_kod = data.kod 
                      GROUP BY rmf.kod", npgsqlConnection);
                }
                npgsqlCommand.Parameters.AddWithValue("fej_Kod", fej_kod);
                using (NpgsqlDataReader npgsqlDataReader = npgsqlCommand.ExecuteReader())
                {
                    // UNION removes duplicate (kod, cnt) rows, so each submitted header is counted
                    // once. utolsoSorokszama keeps only the line count of the last row read. The
                    // modification-index code below adds that value again in one case, so the
                    // order of rows matters there.
                    while (npgsqlDataReader.Read())
                    {
                        szamlaBizonylatok.szamlak++;
                        szamlaBizonylatok.utolsoSorokszama = int.Parse(npgsqlDataReader["cnt"].ToString());
                        // Running totals. For example, rows (10, 2) then (12, 3) give szamlak 2,
                        // sorokszama 5 and utolsoSorokszama 3. Read in the other order, the last
                        // value would be 2. cnt is parsed from text, and COUNT never returns NULL.
                        szamlaBizonylatok.sorokszama += szamlaBizonylatok.utolsoSorokszama;
                    }
                }
            }
            return szamlaBizonylatok;
        }

        /// <summary>
        /// Builds the customer block from the current row of a header reader, which must expose
        /// adoszam, adoszam_csoportos, nev, telepules, iszam, cim, orszag_kod, afa_mentes_forgalom
        /// and afa_mentes_forgalom_eu. All three header queries in the generator alias their
        /// columns to these names. The reader is only read here, never advanced.
        /// </summary>
        public static CustomerInfoType GetCustomerInfoType(NpgsqlDataReader reader)
        {
            string adoszam = reader["adoszam"].ToString();
            // Dashes are removed before measuring, so "11111111-2-22" becomes the 11-character
            // "11111111222" that is split 8/1/2 below. Spaces are not removed here, so a number
            // written with spaces has the wrong length and gets no domestic tax number.
            string adoszam_ = adoszam.Replace("-","");
            int adoszam_hossz = adoszam_.Length;
            string adoszam_csoportos = reader["adoszam_csoportos"].ToString();
            string adoszam_csoportos_ = adoszam_csoportos.Replace("-", "");
            int adoszam_csoportos_hossz = adoszam_csoportos_.Length;
            string nev = reader["nev"].ToString();
            string telepules  = reader["telepules"].ToString().Trim();
            string iszam = reader["iszam"].ToString().Trim();
            string cim = reader["cim"].ToString().Trim();
            string orszag = reader["orszag_kod"].ToString().Trim();
            // An empty or NULL country code defaults to "HU". In the third header variant the code
            // comes from a subquery that yields NULL when the partner's country name has no match.
            if(string.IsNullOrEmpty(orszag))
            {
                orszag = "HU";
            }
            // When there is no tax number, even one made only of dashes, the name and address are
            // replaced by the fixed placeholder values below. The country code is kept.
            if (adoszam_hossz == 0) 
            {
                nev = "X";
                telepules = "X";
                iszam = "6600";
                cim = "X";
            }
            CustomerInfoType customerInfo = new CustomerInfoType
            {
                customerName = nev,
                customerAddress = new AddressType
                {
                    Item = new SimpleAddressType
                    {
                        countryCode = orszag,
                        city = telepules,
                        postalCode = iszam,
                        additionalAddressDetail = cim
                    },
                },
            };
            // This test uses the raw value, so a number made only of dashes passes it but then
            // fails the 11-character test. The exemption flags are compared as text: both "0"
            // gives the domestic path, "1" in the first flag gives a third-country id, and
            // otherwise "1" in the EU flag gives a community VAT number. If both flags are "1",
            // the first one wins. Any other text, such as "2", sets no tax field.
            if (adoszam != "")
            {
                if (reader["afa_mentes_forgalom"].ToString() == "0" & reader["afa_mentes_forgalom_eu"].ToString() == "0")
                {
                    // Only exactly 11 characters are split. Other lengths leave every tax number
                    // null, although name and address are still filled.
                    if (adoszam_hossz == 11)
                    {
                        // A "4" in the ninth position puts this number into groupMemberTaxNumber.
                        // The group number then becomes customerTaxNumber only if it also has 11
                        // characters and a "5" in the same position. For example, "11111111-4-22"
                        // with a group number "33333333-5-44" gives member 11111111/4/22 and
                        // customer 33333333/5/44. Without a valid group number, customerTaxNumber
                        // stays null.
                        if (adoszam_.Substring(8, 1) == "4")
                        {
                            customerInfo.groupMemberTaxNumber = new TaxNumberType
                            {
                                taxpayerId = adoszam_.Substring(0, 8),
                                vatCode = adoszam_.Substring(8, 1),
                                countyCode = adoszam_.Substring(9, 2)
                            };
                            if (adoszam_csoportos_hossz == 11)
                            {
                                if (adoszam_csoportos_.Substring(8, 1) == "5")
                                {
                                    customerInfo.customerTaxNumber = new TaxNumberType
                                    {
                                        taxpayerId = adoszam_csoportos_.Substring(0, 8),
                                        vatCode = adoszam_csoportos_.Substring(8, 1),
                                        countyCode = adoszam_csoportos_.Substring(9, 2)
                                    };
                                }
                            }
                        }
                        else
                        {
                            customerInfo.customerTaxNumber = new TaxNumberType
                            {
                                taxpayerId = adoszam_.Substring(0, 8),
                                vatCode = adoszam_.Substring(8, 1),
                                countyCode = adoszam_.Substring(9, 2)
                            };
                        }
                    }
                }
                else if (reader["afa_mentes_forgalom"].ToString() == "1")
                {
                    // Foreign ids lose only spaces. Dashes are kept, unlike in the domestic split
                    // above.
                    customerInfo.thirdStateTaxId = adoszam.Replace(" ", "");
                }
                else if (reader["afa_mentes_forgalom_eu"].ToString() == "1")
                {
                    customerInfo.communityVatNumber = adoszam.Replace(" ", "");
                }

            }
            return customerInfo;
        }
        /// <summary>
        /// Builds the supplier block. It parses a free-text issuer block line by line and takes
        /// every tax number from the tulajdonos record. Only the name, postal code, city and street
        /// come from the text, and only when all four are found. Otherwise all four come from
        /// tulajdonos. The first two header variants return an empty kiallito_sorok, so for them
        /// the values always come from tulajdonos.
        /// </summary>
        public static Communication.V2.SupplierInfoType GetSupplierInfoType(NpgsqlDataReader reader,OnlineSzamla.Data.Base.Tulajdonos tulajdonos)
        {
            string szallito_nev = string.Empty;
            string szallito_irszam = string.Empty;
            string szallito_telepules = string.Empty;
            string szallito_utca = string.Empty;
            int szallito_sorszam = 0;
            // Splitting uses Environment.NewLine, so text whose lines end in a different newline
            // sequence stays one line. Empty entries are dropped, and lines shorter than three
            // characters are skipped entirely, so they do not use up the street step below.
            foreach (string line in reader["kiallito_sorok"].ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!(line.Length < 3))
                {
                    // The name starts at position 6, after the three-letter prefix and three more
                    // characters. A "Név" line shorter than 6 characters makes Substring throw
                    // ArgumentOutOfRangeException.
                    if (line.Substring(0, 3) == "Név")
                        szallito_nev = line.Substring(6);
                    // This check comes before the "Cím" check, so the street is taken from the
                    // next qualifying line after the address line, not from the address line
                    // itself. Its text starts at position 2.
                    if (szallito_sorszam == 2)
                    {
                        szallito_utca = line.Substring(2);
                        szallito_sorszam = 0;
                    }
                    // The address line must hold a four-character postal code at positions 6 to 9
                    // and the city from position 11 on. A shorter line throws
                    // ArgumentOutOfRangeException. Setting the step to 2 marks the next line as
                    // the street.
                    if (line.Substring(0, 3) == "Cím")
                    {
                        szallito_irszam = line.Substring(6, 4);
                        szallito_telepules = line.Substring(11);
                        szallito_sorszam = 2;
                    }
                }
            }
            // The fallback is all or nothing. For example, a parsed name and address with no
            // street line still discard the parsed name and use all four tulajdonos values.
            if(szallito_nev=="" || szallito_utca=="" || szallito_irszam=="" || szallito_telepules=="")
            {
                szallito_nev = tulajdonos.TulajdonosNev1;
                szallito_irszam = tulajdonos.TulajdonosIszam;
                szallito_telepules = tulajdonos.TulajdonosTelepules;
                szallito_utca = tulajdonos.TulajdonosUtca;
            }
            // The country code is fixed to "HU" for the supplier. individualExemption is true only
            // when the second part of the owner's tax number is exactly "1".
            SupplierInfoType supplierInfo = new SupplierInfoType
            {
                supplierTaxNumber = new TaxNumberType
                {
                    taxpayerId = tulajdonos.TulajdonosAdoszam1,
                    vatCode = tulajdonos.TulajdonosAdoszam2,
                    countyCode = tulajdonos.TulajdonosAdoszam3
                }, 
                supplierName = szallito_nev.Trim(),
                supplierAddress = new AddressType 
                { 
                    Item = new SimpleAddressType 
                    {
                        countryCode="HU",
                        postalCode=szallito_irszam.Trim(),
                        city=szallito_telepules.Trim(),
                        additionalAddressDetail=szallito_utca.Trim()
                    }                
                },
                individualExemption = tulajdonos.TulajdonosAdoszam2 == "1"
            };
            if (tulajdonos.KozossegiAdoszam != "")
            {
                supplierInfo.communityVatNumber = tulajdonos.KozossegiAdoszam;
            }
            // A group tax number is added only when the combined group number is not empty. Its
            // three parts come from separate tulajdonos fields.
            if(tulajdonos.TulajdonosAdoszamCsoportos != "")
            {
                supplierInfo.groupMemberTaxNumber = new TaxNumberType
                {
                    taxpayerId = tulajdonos.TulajdonosAdoszamCsoportos1,
                    vatCode = tulajdonos.TulajdonosAdoszamCsoportos2,
                    countyCode = tulajdonos.TulajdonosAdoszamCsoportos3
                };
            }
            return supplierInfo;
        }

        /// <summary>
        /// Generates the XML for one header code. It reads the header, builds head data, chooses
        /// CREATE, STORNO or MODIFY with its reference data, reads the lines and per-rate VAT
        /// totals, then writes invoiceFileName and hands it to XMLModifier.ModifyXMLFile. When no
        /// header row is found, no file is written and operation stays CREATE. Parse failures in
        /// dates are only logged, while numeric parse failures throw. In the "Ber_Szamla" variant
        /// the method also updates the database before reading.
        /// </summary>
        public static void SzamlaXMLGeneralasa(PostgresConnection pc,OnlineSzamla.Data.Base.Tulajdonos tulajdonos, string invoiceFileName, int fejKod, Action<string> LogInfo, out ManageInvoiceOperationType operation)
        {
            // The out parameter must be set before any path can leave the method. CREATE remains
            // for a missing header and for a header with no predecessor.
            operation = ManageInvoiceOperationType.CREATE;
            using (NpgsqlConnection npgsqlConnection = new NpgsqlConnection(pc.GetConnectionString()))
            {
                npgsqlConnection.Open();
                NpgsqlCommand npgsqlCommand;
                // All three header queries alias their columns to the same names, so the reader
                // code below is shared. The two szamla variants return constants for several of
                // them: HUF currency, exchange rate 1, no source document, no exemption flags and
                // an empty issuer block. This variant takes the delivery period from the earliest
                // and latest line date, so a header with no lines gets NULL for both and no
                // period.
                if (pc.MainProgramName == "TH_Szamla")
                {
                    npgsqlCommand = new NpgsqlCommand(
                       @"SELECT rmf.kod, rmf.szamla_datum as datum, '0:0:0' as ido, rmf.szamla_bizonylatszam as bizonylatszam, '' as c_userid,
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
                                rmf.szamla_partnertelepules as telepules, rmf.szamla_partnerutca as cim, rmf.szamla_partneradoszam as adoszam, rmf.szamla_partneradoszam_cs as adoszam_csoportos, 
                                '' as kiallito_sorok
                           FROM szamla rmf 
                          WHERE rmf.kod = :fejKod
                          LIMIT 1", npgsqlConnection);
                }
                else if (pc.MainProgramName == "Ber_Szamla")
                {
                    // NULL VAT amounts are set to 0 before the header is read. Otherwise
                    // szamla_brutto - szamla_afa would be NULL in SQL and the later decimal.Parse
                    // of "" would throw. The update is executed immediately on its own and stays
                    // in the database even if XML generation fails later.
                    NpgsqlCommand npgsqlCommand_szamla = new NpgsqlCommand(
                        @"UPDATE szamla
                                            SET szamla_afa = 0
                                           WHERE (szamla_afa is null) and (kod = :kod)", npgsqlConnection);
                    npgsqlCommand_szamla.Parameters.AddWithValue("kod", fejKod);
                    npgsqlCommand_szamla.ExecuteNonQuery();

                    npgsqlCommand = new NpgsqlCommand(
                       @"SELECT rmf.kod, rmf.szamla_datum as datum, '0:0:0' as ido, rmf.szamla_bizonylatszam as bizonylatszam, '' as c_userid,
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
                                rmf.szamla_partnertelepules as telepules, rmf.szamla_partnerutca as cim, rmf.szamla_partneradoszam as adoszam, '' as adoszam_csoportos, 
                                '' as kiallito_sorok
                           FROM szamla rmf 
                          WHERE rmf.kod = :fejKod
                          LIMIT 1", npgsqlConnection);
                }
                else
                {
                    // Amounts are rounded to two decimals in SQL and the currency name is trimmed.
                    // The INNER JOIN means a header with no bizonylatszoveg_fej row returns
                    // nothing, so no file is produced.
                    npgsqlCommand = new NpgsqlCommand(
                        @"SELECT rmf.kod, rmf.datum, rmf.ido, rmf.bizonylatszam, rmf.c_userid,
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
                                bsz.partner_telepules as telepules, bsz.partner_cim as cim, bsz.partner_adoszam as adoszam,bsz.partner_adoszam_csoportos as adoszam_csoportos, 
                                bsz.kiallito_sorok
                           FROM raktar_mozgas_fej rmf 
                           INNER JOIN bizonylatszoveg_fej bsz ON (rmf.kod = bsz.fej_kod)
                          WHERE rmf.kod = :fejKod
                          LIMIT 1", npgsqlConnection);
                }
                npgsqlCommand.Parameters.AddWithValue("fejKod",fejKod);
                using (NpgsqlDataReader npgsqlDataReader = npgsqlCommand.ExecuteReader())
                {
                    if (npgsqlDataReader.Read())
                    {
                        // kod is the header's own code and is used below for lines and summaries.
                        // The chain lookups start from it too, but the reference data comes from
                        // the root.
                        int kod = int.Parse(npgsqlDataReader["kod"].ToString());
                        DateTime idoszakKezdete = DateTime.MinValue;
                        DateTime idoszakVege = DateTime.MinValue;
                        DateTime kelteDatum;
                        // Dates are expected as "yyyy.MM.dd.H:mm:ss" after all spaces are removed.
                        // If parsing fails, the failure is only logged and the value stays
                        // DateTime.MinValue, and that value is still written into the XML.
                        if (!DateTime.TryParseExact(npgsqlDataReader["kelte"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out kelteDatum))
                        {
                            LogInfo($"{ npgsqlDataReader["bizonylatszam"].ToString()} számú számla kelte nem értelmezhető dátumként! Kelte: {npgsqlDataReader["kelte"].ToString().Replace(" ", "")}");
                        }

                        DateTime teljesitesDatum;
                        if (!DateTime.TryParseExact(npgsqlDataReader["telj_datum"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out teljesitesDatum))
                        {
                            LogInfo($"{ npgsqlDataReader["bizonylatszam"].ToString()} számú számla teljesítés dátuma nem értelmezhető dátumként! Telj_datum: {npgsqlDataReader["telj_datum"].ToString().Replace(" ", "")}");
                        }

                        DateTime hatarido;
                        if (!DateTime.TryParseExact(npgsqlDataReader["fiz_hatarido"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out hatarido))
                        {
                            LogInfo($"{ npgsqlDataReader["bizonylatszam"].ToString()} számú számla fizetési határideje nem értelmezhető dátumként! Fiz_hatarido: {npgsqlDataReader["fiz_hatarido"].ToString().Replace(" ", "")}");
                        }

                        // The period is used only when both period columns are non-empty. The
                        // folyamatos column itself is never read. If only one parse fails, the
                        // flag stays true and the failed end is written as DateTime.MinValue.
                        bool folyamatos = (npgsqlDataReader["folyamatos_idoszak1"].ToString() != "" && npgsqlDataReader["folyamatos_idoszak2"].ToString() != "");
                        if (folyamatos)
                        {
                            if (!DateTime.TryParseExact(npgsqlDataReader["folyamatos_idoszak1"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out idoszakKezdete))
                                LogInfo($"{ npgsqlDataReader["bizonylatszam"].ToString()} számú számla folyamatos_idoszak1 nem értelmezhető dátumként ({npgsqlDataReader["folyamatos_idoszak1"].ToString()})");
                            if (!DateTime.TryParseExact(npgsqlDataReader["folyamatos_idoszak2"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out idoszakVege))
                                LogInfo($"{ npgsqlDataReader["bizonylatszam"].ToString()} számú számla folyamatos_idoszak2 nem értelmezhető dátumként ({npgsqlDataReader["folyamatos_idoszak2"].ToString()})");

                        }

                        InvoiceData invoiceData = new InvoiceData();
                        invoiceData.invoiceNumber = npgsqlDataReader["bizonylatszam"].ToString();
                        invoiceData.invoiceIssueDate = kelteDatum;
                        invoiceData.invoiceMain = new InvoiceMainType();
                        List<InvoiceType> lstInvoices = new List<InvoiceType>();

                        // Supplier and customer data are read from the same header row that is
                        // still open here. FizetesmodFajta runs its lookup on its own connection
                        // while this reader stays open. decimal.Parse of the exchange rate uses
                        // the current culture's decimal separator.
                        InvoiceHeadType invoiceHead = new InvoiceHeadType
                        {
                            supplierInfo = GetSupplierInfoType(npgsqlDataReader,tulajdonos),
                            customerInfo = GetCustomerInfoType(npgsqlDataReader),
                            invoiceDetail = new InvoiceDetailType
                            {
                                invoiceCategory = InvoiceCategoryType.NORMAL,
                                invoiceDeliveryDate = teljesitesDatum,
                                invoiceAccountingDeliveryDate = teljesitesDatum,
                                invoiceAccountingDeliveryDateSpecified = true,
                                currencyCode = npgsqlDataReader["deviza_nev"].ToString(),
                                selfBillingIndicator = false,
                                paymentMethod = FizetesmodFajta(pc, npgsqlDataReader["fizetesmod_kod"].ToString()),
                                paymentMethodSpecified = true,
                                paymentDate = hatarido,
                                paymentDateSpecified = true,
                                invoiceAppearance = InvoiceAppearanceType.PAPER,
                                exchangeRate = decimal.Parse(npgsqlDataReader["deviza_arfolyam"].ToString())
                            }
                        };
                        // Both indicators are true only when the owner's flag equals 1. Any other
                        // value, including 2, gives false.
                        invoiceHead.invoiceDetail.cashAccountingIndicator = (tulajdonos.szvt_tv_szerinti_telj == 1);
                        invoiceHead.invoiceDetail.smallBusinessIndicator = (tulajdonos.kisadozo == 1);
                        if (folyamatos)
                        {
                            invoiceHead.invoiceDetail.invoiceDeliveryPeriodStart = idoszakKezdete;
                            invoiceHead.invoiceDetail.invoiceDeliveryPeriodEnd = idoszakVege;
                            invoiceHead.invoiceDetail.invoiceDeliveryPeriodStartSpecified = true;
                            invoiceHead.invoiceDetail.invoiceDeliveryPeriodEndSpecified = true;
                        }



                        // These defaults matter only for chained documents, because invoiceRef is
                        // built only when a cancelled or modified code is non-zero.
                        int beKuldottSorok = 0;
                        int beKuldottFejek = 0;
                        // The szamla header queries coalesce this to 0. In the raktar_mozgas_fej
                        // variant a NULL column would make int.Parse throw.
                        int stornozottID = int.Parse(npgsqlDataReader["sztornozott_bizonylat_kod"].ToString());
                        int modositottID;
                        // Only source kind 5 counts as a modification. The szamla header queries
                        // fix the kind to 0, so for them modositottID is always 0.
                        if (int.Parse(npgsqlDataReader["forras_bizonylat_fajta"].ToString()) == 5)
                        {
                            modositottID = int.Parse(npgsqlDataReader["forras_bizonylat_kod"].ToString());
                        }
                        else
                        {
                            modositottID = 0;
                        }

                        int bekuldottFej = 0;
                        int stornoKod = 0;
                        string szamlaSzam = "";
                        // For a chained document the numbering is based on the root, not on the
                        // direct predecessor. For example, an accepted root and one accepted
                        // modification with 3 and 2 lines give beKuldottFejek 2, beKuldottSorok 5
                        // and bekuldottFej 1, so the new document gets index 2 and its line
                        // references start at 6.
                        if ((stornozottID > 0) || (modositottID > 0))
                        {
                            using (NpgsqlConnection chainConnection = new NpgsqlConnection(pc.GetConnectionString()))
                            {
                                chainConnection.Open();
                                for (; ; )
                                {
                                    // Megvizsgálom, hogy elküldte e a fejet, ezgekkel a fejekkel kapcsolatos sorokat már nem tudom beküldeni
                                    int foFejKod = foszamla_kereso(pc, kod);
                                    talalt_szamlak szamlaBizonylatok = bekuldott_bizonylatok(pc, foFejKod);
                                    beKuldottSorok = szamlaBizonylatok.sorokszama;
                                    // When nothing in the chain was accepted yet, the index still
                                    // starts at 1, never 0.
                                    if (szamlaBizonylatok.szamlak >= 1)
                                    {
                                        beKuldottFejek = szamlaBizonylatok.szamlak;
                                    }
                                    else
                                    {
                                        beKuldottFejek = 1;
                                    }
                                    // stornoKod is non-zero only for a cancellation. The
                                    // STORNO branch below keys on it.
                                    stornoKod = stornozottID;
                                    using (NpgsqlConnection conn = new NpgsqlConnection(pc.GetConnectionString()))
                                    {
                                        conn.Open();
                                        NpgsqlCommand headInvoiceCommand;
                                        if (pc.MainProgramName == "Ber_Szamla")
                                        {
                                            headInvoiceCommand = new NpgsqlCommand(
                                            @"SELECT szamla_bizonylatszam as bizonylatszam, COUNT(ni.*) as kuldott
                                                     FROM szamla rmf 
                                                    LEFT JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE'  
                                                    WHERE rmf.kod = :fejKod
                                                    GROUP BY 1", conn);
                                        }
                                        else if (pc.MainProgramName == "TH_Szamla")
                                        {
                                            headInvoiceCommand = new NpgsqlCommand(
                                            @"SELECT szamla_bizonylatszam as bizonylatszam, COUNT(ni.*) as kuldott
                                                     FROM szamla rmf 
                                                    LEFT JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE'  
                                                    WHERE rmf.kod = :fejKod
                                                    GROUP BY 1", conn);
                                        }
                                        else
                                        {
                                            headInvoiceCommand = new NpgsqlCommand(
                                            @"SELECT bizonylatszam, COUNT(ni.*) as kuldott
                                                     FROM raktar_mozgas_fej rmf 
                                                    LEFT JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE'  
                                                    WHERE rmf.kod = :fejKod
                                                    GROUP BY 1", conn);

                                        }
                                        // The query is bound to the root code, so
                                        // originalInvoiceNumber always names the root document,
                                        // even for a second-level cancellation. The LEFT JOIN
                                        // keeps the root row when it has no accepted submission,
                                        // and kuldott is then 0.
                                        headInvoiceCommand.Parameters.AddWithValue("fejKod", foFejKod);
                                        using (NpgsqlDataReader headInvoiceReader = headInvoiceCommand.ExecuteReader())
                                        {
                                            if (headInvoiceReader.Read())
                                            {
                                                szamlaSzam = headInvoiceReader["bizonylatszam"].ToString();
                                                bekuldottFej = int.Parse(headInvoiceReader["kuldott"].ToString());
                                                // The head invoice itself was never accepted. The
                                                // new document then gets one index past the accepted
                                                // ones, and the last counted document's lines are
                                                // added again to the line reference. For example,
                                                // with szamlak = 2, utolsoSorokszama = 3 and sorokszama = 5,
                                                // the index becomes 3 and the line offset becomes 8.
                                                if (bekuldottFej == 0)
                                                {
                                                    if (szamlaBizonylatok.szamlak >= 1)
                                                    {
                                                        beKuldottFejek = szamlaBizonylatok.szamlak + 1;
                                                        beKuldottSorok += szamlaBizonylatok.utolsoSorokszama;
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        // Line references continue after the lines already accepted in the chain,
                        // and each new line adds 1 below.
                        int lastLineNumberReference = 0;
                        InvoiceReferenceType invoiceRef = null;
                        // The cancellation block runs first and the modification block second. If
                        // both codes are non-zero, MODIFY overwrites the operation, and invoiceRef
                        // is rebuilt with the same values. modifyWithoutMaster is true only when
                        // the root has no 'DONE' submission.
                        if (stornoKod != 0)
                        {
                            operation = ManageInvoiceOperationType.STORNO;
                            lastLineNumberReference = beKuldottSorok;
                            invoiceRef = new InvoiceReferenceType
                            {
                                originalInvoiceNumber = szamlaSzam,
                                modifyWithoutMaster = bekuldottFej == 0,
                                modificationIndex = beKuldottFejek
                            };
                        }
                        if (modositottID != 0)
                        {
                            operation = ManageInvoiceOperationType.MODIFY;
                            lastLineNumberReference = beKuldottSorok;
                            invoiceRef = new InvoiceReferenceType
                            {
                                originalInvoiceNumber = szamlaSzam,
                                modifyWithoutMaster = bekuldottFej == 0,
                                modificationIndex = beKuldottFejek
                            };
                        }
                        // Lines are read on a separate connection while the header reader is still
                        // open. In the raktar_mozgas_fej variant the ORDER BY groups lines by VAT
                        // key, then original delivery date, puts positive amounts before negative
                        // ones, then sorts by code, and leaves out lines whose
                        // fobizonylaton_nem_jelenik_meg is not 0. The two szamla variants have no
                        // ORDER BY, so line numbers follow the database's return order.
                        using (NpgsqlConnection lineConnection = new NpgsqlConnection(pc.GetConnectionString()))
                        {
                            lineConnection.Open();
                            NpgsqlCommand lineCommand;
                            if (pc.MainProgramName == "TH_Szamla")
                            {
                                lineCommand = new NpgsqlCommand(
                                @"SELECT rm.tetel_kod as kod, rm.tetel_mennyiseg as mennyiseg, 
                                rm.tetel_osszeg as netto_arbevetel, rm.tetel_osszeg as netto_arbevetel_huf, 
                                rm.tetel_osszeg + rm.tetel_afa as brutto_arbevetel_huf, rm.tetel_osszeg + rm.tetel_afa as brutto_arbevetel, 0 as tetel_tipus,
                                rm.tetel_egysegar as netto_egysegar, rm.tetel_egysegar as netto_egysegar_huf, rm.fej_kod, 0 as mennyiseg_szamlazva,
                                '' as szallito_szama, 0 as szallitos_tetel_kod, 0 as csak_fobizonylat_tetel, 0 as netto_osszeg_huf,
                                (SELECT key FROM szlaszov WHERE szlaszov.mee = rm.tetel_meenev LIMIT 1) as mee_kod,
                                '' as eredeti_szallito_telj_datum,
                                rm.tetel_afa as afa_arbevetel_huf,
                                rm.tetel_afa as afa_arbevetel, 0 as forditott_adozas, '' as ekaer_szam,
                                rm.tetel_csoportnev as nev, '' as sor2, '' as sor3, '' as sor4, rm.tetel_tetelazon as tetel_azonosito_kod, rm.tetel_meenev as mee, '' as afa_leiras, 
                                rm.tetel_csoportnev as nev_teljes, '' as szoveges_kod,
                                rm.tetel_afakulcs as AFA_szazalek, 0 as AFA_mentes, 0 as targyi_adomentes, sign(rm.tetel_osszeg) as elojel
                                    FROM tetel rm
                                    WHERE rm.fej_kod = :kod"
                                    , lineConnection);
                                }
                            else if (pc.MainProgramName == "Ber_Szamla")
                            {
                                // NULL line VAT is set to 0 before the lines are read, so gross
                                // amounts and summary sums are not NULL. Like the header update,
                                // it is committed immediately.
                                NpgsqlCommand lineVatUpdateCommand = new NpgsqlCommand(
                                    @"UPDATE tetel
                                            SET tetel_afa = 0
                                           WHERE (tetel_afa is null) and (tetel_szamla_kod = :kod)", lineConnection);
                                lineVatUpdateCommand.Parameters.AddWithValue("kod", kod);
                                lineVatUpdateCommand.ExecuteNonQuery();
                                lineCommand = new NpgsqlCommand(
                                @"SELECT rm.tetel_szolgtetel as kod, rm.tetel_mennyiseg as mennyiseg, 
                                rm.tetel_osszeg as netto_arbevetel, rm.tetel_osszeg as netto_arbevetel_huf, 
                                rm.tetel_osszeg + rm.tetel_afa as brutto_arbevetel_huf, rm.tetel_osszeg + rm.tetel_afa as brutto_arbevetel, 0 as tetel_tipus,
                                rm.tetel_egysegar as netto_egysegar, rm.tetel_egysegar as netto_egysegar_huf, rm.tetel_szamla_kod as fej_kod, 0 as mennyiseg_szamlazva,
                                '' as szallito_szama, 0 as szallitos_tetel_kod, 0 as csak_fobizonylat_tetel, 0 as netto_osszeg_huf,
                                (SELECT kod FROM szolgtetel WHERE szolgtetel.kod = rm.tetel_szolgtetel LIMIT 1) as mee_kod,
                                '' as eredeti_szallito_telj_datum,
                                rm.tetel_afa as afa_arbevetel_huf,
                                rm.tetel_afa as afa_arbevetel, 0 as forditott_adozas, '' as ekaer_szam,
                                rm.tetel_nev as nev, '' as sor2, '' as sor3, '' as sor4, rm.tetel_tetelazon as tetel_azonosito_kod, rm.tetel_meenev as mee, '' as afa_leiras, 
                                rm.tetel_nev as nev_teljes, '' as szoveges_kod,
                                rm.tetel_afakulcs as AFA_szazalek, 0 as AFA_mentes, 0 as targyi_adomentes, sign(rm.tetel_osszeg) as elojel
                                    FROM tetel rm
                                    WHERE rm.tetel_szamla_kod = :kod"
                                    , lineConnection);
                            }
                            else
                            {
                                lineCommand = new NpgsqlCommand(
                                @"SELECT rm.kod, rm.mennyiseg, 
                                rm.netto_arbevetel, 
                                rm.netto_arbevetel_huf, rm.brutto_arbevetel_huf, rm.brutto_arbevetel, rm.tetel_tipus,
                                rm.netto_egysegar, rm.netto_egysegar_huf, rm.fej_kod, rm.mennyiseg_szamlazva,
                                rm.szallito_szama, rm.szallitos_tetel_kod, rm.csak_fobizonylat_tetel, rm.mee_kod, 
                                rm.eredeti_szallito_telj_datum,
                                rm.brutto_arbevetel_huf - rm.netto_arbevetel_huf as afa_arbevetel_huf,
                                rm.brutto_arbevetel - rm.netto_arbevetel as afa_arbevetel, afa_kulcs.forditott_adozas, rm.ekaer_szam,
                                bsz.nev, bsz.sor2, bsz.sor3, bsz.sor4, bsz.tetel_azonosito_kod, bsz.mee, bsz.afa_leiras, bsz.nev_teljes, bsz.szoveges_kod,
                                afa_kulcs.afakulcs as AFA_szazalek, afa_kulcs.mentes as AFA_mentes, afa_kulcs.targyi_adomentes as targyi_adomentes, sign(rm.netto_arbevetel) as elojel
                                    FROM raktar_mozgas rm, bizonylatszoveg bsz, afa_kulcs
                                    WHERE rm.kod = bsz.sor_kod
                                      AND rm.afakulcs = afa_kulcs.kod
                                      AND rm.fej_kod = :kod and fobizonylaton_nem_jelenik_meg = 0
                                    ORDER BY rm.afakulcs asc, rm.eredeti_szallito_telj_datum asc, sign(rm.netto_arbevetel) desc, rm.kod asc"
                                    , lineConnection);
                            }
                            lineCommand.Parameters.AddWithValue("kod", kod);
                            List<LineType> lines = new List<LineType>();
                            using (NpgsqlDataReader lineReader = lineCommand.ExecuteReader())
                            {
                                // Line numbers start at 1 and count only the rows returned, so
                                // excluded lines leave no gaps.
                                int sorszam = 0;
                                while (lineReader.Read())
                                {
                                    sorszam++;
                                    VatRateType vatrate = new VatRateType();
                                    // The cast unboxes, so it works only when the column arrives
                                    // as a 32-bit integer. A smallint or numeric column raises
                                    // InvalidCastException. The rate is chosen in a fixed order:
                                    // reverse charge, then out of scope, then a 0 percent
                                    // exemption, then a percentage.
                                    if ((int)lineReader["forditott_adozas"] == 1)
                                    {
                                        vatrate.ItemElementName = ItemChoiceType1.vatDomesticReverseCharge;
                                        vatrate.Item = true;
                                    }
                                    else if ((int)lineReader["afa_mentes"] == 1)
                                    {
                                        vatrate.ItemElementName = ItemChoiceType1.vatOutOfScope;
                                        vatrate.Item = true;
                                    }
                                    else
                                    {
                                        // A zero rate becomes an exemption, with "TAM" when the
                                        // subject-exemption value is 1 and "AAM" otherwise. A
                                        // non-zero percentage is divided by 100, so 27 becomes
                                        // 0.27.
                                        if (decimal.Parse(lineReader["afa_szazalek"].ToString()) == 0.0M)
                                        {
                                            vatrate.ItemElementName = ItemChoiceType1.vatExemption;
                                            if (decimal.Parse(lineReader["targyi_adomentes"].ToString()) == 1.0M)
                                            {
                                                vatrate.Item = "TAM";
                                            }
                                            else
                                            {
                                                if (tulajdonos.TulajdonosAlanyi_adomentes == 1)
                                                {
                                                    vatrate.Item = "AAM";
                                                }
                                                else
                                                {
                                                    vatrate.Item = "AAM";
                                                }
                                            }
                                        }
                                        else
                                        {
                                            vatrate.ItemElementName = ItemChoiceType1.vatPercentage;
                                            vatrate.Item = decimal.Parse(lineReader["afa_szazalek"].ToString()) / 100.0M;
                                        }
                                    }
                                    DateTime sor_telj_datum = new DateTime();
                                    // When the original delivery date is missing or does not
                                    // parse, no aggregate line data is written. The two szamla
                                    // variants always return '' here.
                                    bool volt_szal_telj_datum = DateTime.TryParseExact(lineReader["eredeti_szallito_telj_datum"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out sor_telj_datum);

                                    // The code is normalized first and then validated. An invalid
                                    // code leaves productCodes null instead of failing the line.
                                    string tetel_azonosito_kod_moderalt = ProductCodeValidator.ProductCodeValueModerate(lineReader["Tetel_azonosito_kod"].ToString());
                                    bool tetel_azonosito_kod_rendben = ProductCodeValidator.IsValidProductCode(tetel_azonosito_kod_moderalt);

                                    LineModificationReferenceType lineModificationReferenceType = null;
                                    // Only lines of a cancellation or modification get a
                                    // reference, each continuing the running count with a CREATE
                                    // operation. For example, with 5 accepted lines, three new
                                    // lines get references "6", "7" and "8".
                                    if (stornoKod != 0 | modositottID != 0)
                                    {
                                        lastLineNumberReference += 1;
                                        lineModificationReferenceType = new LineModificationReferenceType
                                        {
                                            lineNumberReference = lastLineNumberReference.ToString(),
                                            lineOperation = LineOperationType.CREATE
                                        };
                                    }
                                    // Item type 10 sets advanceIndicator, and 11 sets
                                    // depositIndicator. Types 0, 7, 9 and 11 are SERVICE, and all
                                    // others are PRODUCT, so the szamla variants' constant 0
                                    // always gives SERVICE. An empty full name falls back to the
                                    // short name. A non-numeric or NULL unit code becomes 0 before
                                    // the unit lookup, which opens its own connection for every
                                    // line. Only the unit price is rounded, to six places. The
                                    // line amounts are written as parsed.
                                    lines.Add(new LineType
                                    {
                                        lineNumber = sorszam.ToString(),
                                        lineModificationReference = lineModificationReferenceType,
                                        advanceIndicator = int.Parse(lineReader["tetel_tipus"].ToString()) == 10,
                                        productCodes = tetel_azonosito_kod_rendben ?
                                        new ProductCodeType[]
                                        {
                                            new ProductCodeType
                                            {
                                                ItemElementName = ItemChoiceType.productCodeValue,
                                                Item = tetel_azonosito_kod_moderalt,
                                                productCodeCategory=Tetel_fajta(int.Parse(lineReader["tetel_tipus"].ToString())),                                               
                                            }
                                        }
                                        : null,
                                        lineExpressionIndicator = true,
                                        lineNatureIndicator = int.Parse(lineReader["tetel_tipus"].ToString()) == 0 || int.Parse(lineReader["tetel_tipus"].ToString()) == 7 || int.Parse(lineReader["tetel_tipus"].ToString()) == 9 || int.Parse(lineReader["tetel_tipus"].ToString()) == 11 ? LineNatureIndicatorType.SERVICE : LineNatureIndicatorType.PRODUCT,
                                        lineDescription = string.IsNullOrEmpty(lineReader["nev_teljes"].ToString()) ? lineReader["nev"].ToString() : lineReader["nev_teljes"].ToString(),
                                        quantity = decimal.Parse(lineReader["mennyiseg"].ToString()),
                                        quantitySpecified = true,
                                        unitOfMeasure = MennyisegiEgyseg(pc, int.TryParse(lineReader["mee_kod"].ToString(), out int meeKod) ? meeKod : 0),
                                        unitOfMeasureSpecified = true,
                                        unitPrice = Math.Round(decimal.Parse(lineReader["netto_egysegar_huf"].ToString()), 6),
                                        unitPriceSpecified = true,
                                        Item = new LineAmountsNormalType
                                        {
                                            lineNetAmountData = new LineNetAmountDataType
                                            {
                                                lineNetAmount = decimal.Parse(lineReader["netto_arbevetel"].ToString()),
                                                lineNetAmountHUF = decimal.Parse(lineReader["netto_arbevetel_huf"].ToString())
                                            },
                                            lineVatRate = vatrate,
                                            lineVatData = new LineVatDataType
                                            {
                                                lineVatAmount = decimal.Parse(lineReader["afa_arbevetel"].ToString()),
                                                lineVatAmountHUF = decimal.Parse(lineReader["afa_arbevetel_huf"].ToString())
                                            },
                                            lineGrossAmountData = new LineGrossAmountDataType
                                            {
                                                lineGrossAmountNormal = decimal.Parse(lineReader["brutto_arbevetel"].ToString()),
                                                lineGrossAmountNormalHUF = decimal.Parse(lineReader["brutto_arbevetel_huf"].ToString())
                                            }
                                        },
                                        intermediatedService = false,
                                        aggregateInvoiceLineData = volt_szal_telj_datum ? new AggregateInvoiceLineDataType()
                                        {
                                            lineExchangeRate = decimal.Parse(npgsqlDataReader["deviza_arfolyam"].ToString()),
                                            lineDeliveryDate = sor_telj_datum,
                                        } : null,
                                        depositIndicator= int.Parse(lineReader["tetel_tipus"].ToString()) == 11,
                                        ekaerIds = string.IsNullOrEmpty(lineReader["ekaer_szam"].ToString()) ?  null : new string[] {lineReader["ekaer_szam"].ToString()},
                                        obligatedForProductFee = false // ez látszólag kiválasztható, de nem mentődik..., ezért false mindig.
                                    });
                                }
                            }
                            // Gross totals come from the header row, which is still open, rounded
                            // to two decimals. They are not summed from the lines.
                            SummaryType summaryType = new SummaryType();
                            summaryType.Items = new SummaryNormalType[] { new SummaryNormalType() };
                            summaryType.summaryGrossData = new SummaryGrossDataType { invoiceGrossAmount = decimal.Round(decimal.Parse(npgsqlDataReader["brutto_arbevetel_vegosszeg"].ToString()), 2), invoiceGrossAmountHUF = decimal.Round(decimal.Parse(npgsqlDataReader["brutto_arbevetel_vegosszeg_huf"].ToString()), 2) };

                            // The single SummaryNormalType just placed in Items is fetched back so
                            // its fields can be filled below.
                            SummaryNormalType summaryNormal = summaryType.Items[0] as SummaryNormalType;
                            using (NpgsqlConnection summaryConnection = new NpgsqlConnection(pc.GetConnectionString()))
                            {
                                summaryConnection.Open();
                                NpgsqlCommand summaryCommand;
                                // Lines are grouped per VAT key. The szamla variants return
                                // constant 0 for the exemption and reverse-charge flags, so their
                                // groups become either a percentage or an "AAM" exemption. The
                                // raktar_mozgas_fej variant takes the flags with MAX per key and
                                // computes VAT as gross minus net sums.
                                if (pc.MainProgramName == "TH_Szamla")
                                {
                                    summaryCommand = new NpgsqlCommand(
                                        @"SELECT rm.tetel_afakulcs as afakulcs, rm.tetel_afakulcs as afa_szazalek,
                                          0 as afa_mentes, 0 as forditott_adozas, 0 as targyi_adomentes,
                                         SUM(rm.tetel_osszeg) as netto_arbevetel_huf,
                                         SUM(rm.tetel_osszeg) as netto_arbevetel,
                                         SUM(rm.tetel_afa) as afa_arbevetel,
                                         SUM(rm.tetel_afa) as afa_arbevetel_huf
                                    FROM tetel rm
                                    WHERE rm.fej_kod = :kod
                                    GROUP BY rm.tetel_afakulcs
                                    ORDER BY rm.tetel_afakulcs"
                                        , summaryConnection);
                                }
                                else if (pc.MainProgramName == "Ber_Szamla")
                                {
                                    summaryCommand = new NpgsqlCommand(
                                        @"SELECT rm.tetel_afakulcs as afakulcs, rm.tetel_afakulcs as afa_szazalek,
                                          0 as afa_mentes, 0 as forditott_adozas, 0 as targyi_adomentes,
                                         SUM(rm.tetel_osszeg) as netto_arbevetel_huf,
                                         SUM(rm.tetel_osszeg) as netto_arbevetel,
                                         SUM(rm.tetel_afa) as afa_arbevetel,
                                         SUM(rm.tetel_afa) as afa_arbevetel_huf   
                                    FROM tetel rm
                                    WHERE rm.tetel_szamla_kod = :kod
                                    GROUP BY rm.tetel_afakulcs
                                    ORDER BY rm.tetel_afakulcs"
                                        , summaryConnection);
                                }
                                else
                                {
                                    summaryCommand = new NpgsqlCommand(
                                        @"SELECT rm.afakulcs, MAX(afa_kulcs.afakulcs) as afa_szazalek, MAX(afa_kulcs.mentes) as afa_mentes,
                                         MAX(afa_kulcs.forditott_adozas) as forditott_adozas, MAX(afa_kulcs.targyi_adomentes) as targyi_adomentes,
                                         SUM(rm.netto_arbevetel) as netto_arbevetel,
                                         SUM(rm.netto_arbevetel_huf) as netto_arbevetel_huf,
                                         SUM(rm.brutto_arbevetel) - SUM(rm.netto_arbevetel) as afa_arbevetel,   
                                         SUM(rm.brutto_arbevetel_huf) - SUM(rm.netto_arbevetel_huf) as afa_arbevetel_huf 
                                    FROM raktar_mozgas rm, bizonylatszoveg bsz, afa_kulcs
                                    WHERE rm.kod = bsz.sor_kod
                                      AND rm.afakulcs = afa_kulcs.kod
                                      AND rm.fej_kod = :kod and fobizonylaton_nem_jelenik_meg = 0
                                    GROUP BY rm.afakulcs
                                    ORDER BY rm.afakulcs"
                                        , summaryConnection);
                                }
                                summaryCommand.Parameters.AddWithValue("kod", kod);
                                List<SummaryByVatRateType> vatRateSummaries = new List<SummaryByVatRateType>();
                                using (NpgsqlDataReader summaryReader = summaryCommand.ExecuteReader())
                                {
                                    while (summaryReader.Read())
                                    {
                                        // The same choice order is used as for the lines, so each
                                        // line's rate kind matches its group's. Non-percentage
                                        // groups write zero VAT and a gross amount equal to net.
                                        // For a percentage group, gross is net plus VAT, for
                                        // example 100 plus 27 gives 127. Every amount is rounded
                                        // to six places.
                                        if ((int)summaryReader["forditott_adozas"] == 1)
                                        {
                                            vatRateSummaries.Add(new SummaryByVatRateType
                                            {
                                                vatRate = new VatRateType { ItemElementName = ItemChoiceType1.vatDomesticReverseCharge, Item = true },
                                                vatRateNetData = new VatRateNetDataType { vatRateNetAmount = Math.Round(decimal.Parse(summaryReader["netto_arbevetel"].ToString()), 6), vatRateNetAmountHUF = Math.Round(decimal.Parse(summaryReader["netto_arbevetel_huf"].ToString()), 6) },
                                                vatRateVatData = new VatRateVatDataType { vatRateVatAmount = decimal.Zero, vatRateVatAmountHUF = decimal.Zero },
                                                vatRateGrossData = new VatRateGrossDataType { vatRateGrossAmount = Math.Round(decimal.Parse(summaryReader["netto_arbevetel"].ToString()), 6), vatRateGrossAmountHUF = Math.Round(decimal.Parse(summaryReader["netto_arbevetel_huf"].ToString()), 6) }
                                            });
                                        }
                                        else
                                        {
                                            if ((int)summaryReader["afa_mentes"] == 1)
                                            {
                                                vatRateSummaries.Add(new SummaryByVatRateType
                                                {
                                                    vatRate = new VatRateType { ItemElementName = ItemChoiceType1.vatOutOfScope, Item = true },
                                                    vatRateNetData = new VatRateNetDataType { vatRateNetAmount = Math.Round(decimal.Parse(summaryReader["netto_arbevetel"].ToString()), 6), vatRateNetAmountHUF = Math.Round(decimal.Parse(summaryReader["netto_arbevetel_huf"].ToString()), 6) },
                                                    vatRateVatData = new VatRateVatDataType { vatRateVatAmount = decimal.Zero, vatRateVatAmountHUF = decimal.Zero },
                                                    vatRateGrossData = new VatRateGrossDataType { vatRateGrossAmount = Math.Round(decimal.Parse(summaryReader["netto_arbevetel"].ToString()), 6), vatRateGrossAmountHUF = Math.Round(decimal.Parse(summaryReader["netto_arbevetel_huf"].ToString()), 6) }
                                                });
                                            }
                                            else
                                            {
                                                if (decimal.Parse(summaryReader["afa_szazalek"].ToString()) == 0.0M)
                                                {
                                                    vatRateSummaries.Add(new SummaryByVatRateType
                                                    {
                                                        vatRate = new VatRateType { ItemElementName = ItemChoiceType1.vatExemption, Item = decimal.Parse(summaryReader["targyi_adomentes"].ToString()) == 1.0M ? "TAM" : "AAM" },
                                                        vatRateNetData = new VatRateNetDataType { vatRateNetAmount = Math.Round(decimal.Parse(summaryReader["netto_arbevetel"].ToString()), 6), vatRateNetAmountHUF = Math.Round(decimal.Parse(summaryReader["netto_arbevetel_huf"].ToString()), 6) },
                                                        vatRateVatData = new VatRateVatDataType { vatRateVatAmount = decimal.Zero, vatRateVatAmountHUF = decimal.Zero },
                                                        vatRateGrossData = new VatRateGrossDataType { vatRateGrossAmount = Math.Round(decimal.Parse(summaryReader["netto_arbevetel"].ToString()), 6), vatRateGrossAmountHUF = Math.Round(decimal.Parse(summaryReader["netto_arbevetel_huf"].ToString()), 6) }
                                                    });
                                                }
                                                else
                                                {
                                                    vatRateSummaries.Add(new SummaryByVatRateType
                                                    {
                                                        vatRate = new VatRateType { ItemElementName = ItemChoiceType1.vatPercentage, Item = decimal.Parse(summaryReader["afa_szazalek"].ToString()) / 100.0M },
                                                        vatRateNetData = new VatRateNetDataType { vatRateNetAmount = Math.Round(decimal.Parse(summaryReader["netto_arbevetel"].ToString()), 6), vatRateNetAmountHUF = Math.Round(decimal.Parse(summaryReader["netto_arbevetel_huf"].ToString()), 6) },
                                                        vatRateVatData = new VatRateVatDataType { vatRateVatAmount = Math.Round(decimal.Parse(summaryReader["afa_arbevetel"].ToString()), 6), vatRateVatAmountHUF = Math.Round(decimal.Parse(summaryReader["afa_arbevetel_huf"].ToString()), 6) },
                                                        vatRateGrossData = new VatRateGrossDataType { vatRateGrossAmount = Math.Round(decimal.Parse(summaryReader["netto_arbevetel"].ToString()) + decimal.Parse(summaryReader["afa_arbevetel"].ToString()), 6), vatRateGrossAmountHUF = Math.Round(decimal.Parse(summaryReader["netto_arbevetel_huf"].ToString()) + decimal.Parse(summaryReader["afa_arbevetel_huf"].ToString()), 6) }
                                                    });
                                                }

                                            }
                                        }
                                    }
                                }
                                // With no summary rows, for example a header without lines, a
                                // single all-zero entry at a 0.27 rate is added, so the per-rate
                                // array is never empty.
                                if (vatRateSummaries.Count == 0)
                                {
                                    vatRateSummaries.Add(new SummaryByVatRateType
                                    {
                                        vatRate = new VatRateType { ItemElementName = ItemChoiceType1.vatPercentage, Item = 0.27M },
                                        vatRateNetData = new VatRateNetDataType { vatRateNetAmount = decimal.Zero, vatRateNetAmountHUF = decimal.Zero },
                                        vatRateVatData = new VatRateVatDataType { vatRateVatAmount = decimal.Zero, vatRateVatAmountHUF = decimal.Zero },
                                        vatRateGrossData = new VatRateGrossDataType { vatRateGrossAmount = decimal.Zero, vatRateGrossAmountHUF = decimal.Zero }
                                    });
                                }
                                summaryNormal.summaryByVatRate = new SummaryByVatRateType[vatRateSummaries.Count];
                                for (int i = 0; i < vatRateSummaries.Count; i++)
                                {
                                    summaryNormal.summaryByVatRate[i] = vatRateSummaries[i];
                                }
                                // Net and VAT totals also come from the header row, rounded to two
                                // decimals. They are not recomputed from the per-rate groups
                                // above.
                                summaryNormal.invoiceNetAmount = decimal.Round(decimal.Parse(npgsqlDataReader["netto_arbevetel_vegosszeg"].ToString()), 2);
                                summaryNormal.invoiceNetAmountHUF = decimal.Round(decimal.Parse(npgsqlDataReader["netto_arbevetel_vegosszeg_huf"].ToString()), 2);
                                summaryNormal.invoiceVatAmount = decimal.Round(decimal.Parse(npgsqlDataReader["afa_arbevetel_vegosszeg"].ToString()), 2);
                                summaryNormal.invoiceVatAmountHUF = decimal.Round(decimal.Parse(npgsqlDataReader["afa_arbevetel_vegosszeg_huf"].ToString()), 2);

                                summaryConnection.Close();
                                // Without lines, invoiceLines is left null. With lines, the list
                                // is copied into the array.
                                if (lines.Count == 0)
                                {
                                    lstInvoices.Add(new InvoiceType
                                    {
                                        invoiceHead = invoiceHead,
                                        invoiceReference = invoiceRef,
                                        invoiceSummary = summaryType
                                    });
                                }
                                else
                                {
                                    lstInvoices.Add(new InvoiceType
                                    {
                                        invoiceHead = invoiceHead,
                                        invoiceReference = invoiceRef,
                                        invoiceLines = lines.ToArray(),
                                        invoiceSummary = summaryType
                                    });
                                }
                                // Exactly one invoice is placed into the main element.
                                invoiceData.invoiceMain.Items = lstInvoices.ToArray();
                            }
                        }
                        // FileMode.Create overwrites an existing file of the same name.
                        // ModifyXMLFile gets the path only after the using block has disposed the
                        // stream, so the file is fully written and closed by then.
                        XmlSerializer serializer = new XmlSerializer(typeof(InvoiceData));
                        using (FileStream fs = new FileStream(invoiceFileName, FileMode.Create))
                        {
                            serializer.Serialize(fs, invoiceData);
                        }
                        XMLModifier.ModifyXMLFile(invoiceFileName);
                    }
                }
                npgsqlConnection.Close();
            }


        }
    }

    
}
