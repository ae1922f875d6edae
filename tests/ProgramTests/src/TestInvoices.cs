/*
 * Inserts owner rows, reference rows and invoices straight into a TestDatabase as extension
 * methods. Invoice methods take lines as (net, VAT percent) pairs and derive each line's VAT with
 * Vat, then sum the lines into the header totals. Each header is inserted first and its generated
 * kod is returned by RETURNING, so the line and text rows can point to it. The header kod is
 * returned so callers can refer to the invoice.
 */
using System;
using System.Linq;

namespace OnlineSzamla.ProgramTests
{
    /// <summary>
    /// Owners, reference rows and invoices of the three flavours, inserted the way the invoicing
    /// programs keep them. A line is (net amount, VAT percent); quantity 1, unit "db".
    /// </summary>
    public static class TestInvoices
    {
        /// <summary>
        /// Partner tax number written on every invoice these methods create.
        /// </summary>
        public const string CustomerTaxNumber = "10000001-2-06";

        /// <summary>
        /// The TH_Szamla / Ber_Szamla owner row. V2 reads TH_Szamla's va_adosz undashed
        /// ("12345676242"), everything else dashed.
        /// </summary>
        public static void AddVallalatOwner(this TestDatabase db, string vaAdosz = "12345676-2-42", string password = TestDatabase.NavPassword)
        {
            // Columns the test does not care about get empty strings; only the tax number and NAV
            // credentials vary by argument.
            db.Execute(@"INSERT INTO vallalat (va_nev, va_varos, va_cim, va_tel, va_adosz, va_banksz, aktivalt_verzio,
                                               nav_loginname, nav_password, nav_xmlkey1, nav_xmlkey2)
                         VALUES ('Teszt Kft.', '1234 Budapest', 'Fő utca 1.', '', :adoszam, '', '', :login, :password, :key1, :key2)",
                ("adoszam", vaAdosz), ("login", TestDatabase.NavLogin),
                ("password", password), ("key1", TestDatabase.NavSigningKey), ("key2", TestDatabase.NavExchangeKey));
        }

        /// <summary>VAT rates 27, 5 and 0 (afa_kulcs.kod is the rate), transfer payment (code 1), unit "db" (code 1).</summary>
        public static void AddReferenceData(this TestDatabase db)
        {
            // All reference rows go in one multi-statement command. The code 1 rows are the
            // payment method and unit the invoices below point to (fizetesmod_kod 1,
            // szamla_fizmodkod '1', mee_kod 1, tetel_szolgtetel 1).
            db.Execute(@"INSERT INTO afa_kulcs (kod, afakulcs) VALUES (27, 27), (5, 5), (0, 0);
                         INSERT INTO fizetesmod (kod, halasztott_fizetesu) VALUES (1, 1);
                         INSERT INTO fizetesmodtorzs (kod, fizetesmod) VALUES (1, 'Átutalás');
                         INSERT INTO altkod (t_elotag, t_kod, t_nev) VALUES ('6', '1', 'átutalás');
                         INSERT INTO mennyisegi_egyseg (kod, lang_0000040e, nav_code) VALUES (1, 'db', 'PIECE');
                         INSERT INTO szlaszov (key, mee, nav_code) VALUES (1, 'db', 'PIECE');
                         INSERT INTO szolgtetel (kod, mee, nav_code) VALUES (1, 'db', 'PIECE');
                         INSERT INTO wsh_co_country (ctr_name, ctr_country_code) VALUES ('Magyarország', 'HU')");
        }

        /// <summary>A KerRend invoice (bizonylat_fajta 5); a storno names the cancelled header in sztornozott.</summary>
        public static int AddKerRendInvoice(this TestDatabase db, string number, int? navKuldendo, int sztornozott, params (decimal net, decimal vat)[] lines)
        {
            // Totals for lines (100, 27) and (200, 5): net 300, VAT 27 + 10 = 37, gross 337.
            decimal net = lines.Sum(l => l.net), vat = lines.Sum(l => Vat(l));
            // Dates are the server's current date, with the due date 8 days later. A null
            // navKuldendo becomes DBNull, so the column is stored as SQL NULL rather than a value.
            int kod = Convert.ToInt32(db.Scalar(@"INSERT INTO raktar_mozgas_fej (datum, ido, bizonylatszam, c_userid, telj_datum, fiz_hatarido,
                    fizetesmod_kod, bizonylat_fajta, kelte, c_date, c_time, brutto_arbevetel_vegosszeg, brutto_arbevetel_vegosszeg_huf,
                    netto_arbevetel_vegosszeg, netto_arbevetel_vegosszeg_huf, afa_arbevetel_vegosszeg, afa_arbevetel_vegosszeg_huf,
                    nav_kuldendo, sztornozott_bizonylat_kod)
                VALUES (current_date, localtime, :number, 'teszt', current_date, current_date + 8, 1, 5, current_date, current_date, localtime(0),
                    :gross, :gross, :net, :net, :vat, :vat, :kuldendo, :sztornozott) RETURNING kod",
                ("number", number), ("gross", net + vat), ("net", net), ("vat", vat),
                ("kuldendo", (object)navKuldendo ?? DBNull.Value), ("sztornozott", sztornozott)));
            // Partner text row, keyed by the header kod just returned.
            db.Execute(@"INSERT INTO bizonylatszoveg_fej (fej_kod, partner_nev, partner_orszag, partner_iszam, partner_telepules, partner_cim, partner_adoszam)
                         VALUES (:kod, 'Vevő Bt.', 'Magyarország', '6600', 'Szentes', 'Kossuth u. 2.', :adoszam)",
                ("kod", kod), ("adoszam", CustomerTaxNumber));
            // n numbers the lines from 1, giving names "Tétel 1", "Tétel 2" and so on.
            int n = 0;
            foreach (var line in lines)
            {
                n++;
                // The rate column takes the percent as an int, matching the afa_kulcs codes 27, 5
                // and 0. Net and gross are per line, because the quantity is 1.
                int sor = Convert.ToInt32(db.Scalar(@"INSERT INTO raktar_mozgas (fej_kod, afakulcs, mennyiseg, netto_egysegar, netto_egysegar_huf,
                        netto_arbevetel, netto_arbevetel_huf, brutto_arbevetel, brutto_arbevetel_huf, mee_kod)
                    VALUES (:kod, :rate, 1, :net, :net, :net, :net, :gross, :gross, 1) RETURNING kod",
                    ("kod", kod), ("rate", (int)line.vat), ("net", line.net), ("gross", line.net + Vat(line))));
                // Each line's text row is keyed by that line's own kod, not the header's.
                db.Execute("INSERT INTO bizonylatszoveg (sor_kod, nev, nev_teljes, tetel_azonosito_kod, mee) VALUES (:sor, :nev, :nev, '', 'db')",
                    ("sor", sor), ("nev", $"Tétel {n}"));
            }
            return kod;
        }

        /// <summary>A TH_Szamla or Ber_Szamla invoice; a storno names the cancelled invoice's number in stornoOf.</summary>
        public static int AddSzamla(this TestDatabase db, string flavour, string number, int? navKuldendo, string stornoOf, params (decimal net, decimal vat)[] lines)
        {
            decimal net = lines.Sum(l => l.net), vat = lines.Sum(l => Vat(l));
            // The szamla header stores gross and VAT only. szamla_sztornozo is true exactly when
            // stornoOf is given, and the cancelled invoice's number then goes into
            // szamla_sztornobizonylat.
            int kod = Convert.ToInt32(db.Scalar(@"INSERT INTO szamla (szamla_bizonylatszam, szamla_datum, szamla_teljdatum, szamla_fizhatdatum,
                    szamla_fizmodkod, szamla_brutto, szamla_afa, nav_kuldendo, szamla_sztornobizonylat, szamla_sztornozo, szamla_partnernev,
                    szamla_partnerpiszam, szamla_partneriszam, szamla_partnertelepules, szamla_partnerutca, szamla_partneradoszam)
                VALUES (:number, current_date, current_date, current_date + 8, '1', :gross, :vat, :kuldendo, :storno, :sztornozo, 'Vevő Bt.',
                    '6600', '6600', 'Szentes', 'Kossuth u. 2.', :adoszam) RETURNING kod",
                ("number", number), ("gross", net + vat), ("vat", vat), ("kuldendo", (object)navKuldendo ?? DBNull.Value),
                ("storno", (object)stornoOf ?? DBNull.Value), ("sztornozo", stornoOf != null), ("adoszam", CustomerTaxNumber)));
            foreach (var line in lines)
            {
                // The column linking a line to its header is fej_kod for TH_Szamla and
                // tetel_szamla_kod for any other flavour; the tetel_bizonylatszam column also
                // repeats the invoice number.
                db.Execute($@"INSERT INTO tetel ({(flavour == "TH_Szamla" ? "fej_kod" : "tetel_szamla_kod")}, tetel_bizonylatszam, tetel_szolgtetel,
                        tetel_nev, tetel_csoportnev, tetel_tetelazon, tetel_mennyiseg, tetel_meenev, tetel_egysegar, tetel_osszeg, tetel_afa, tetel_afakulcs)
                    VALUES (:kod, :number, 1, 'Tétel', 'Tétel', '', 1, 'db', :net, :net, :vat, :rate)",
                    ("kod", kod), ("number", number), ("net", line.net), ("vat", Vat(line)), ("rate", line.vat));
            }
            return kod;
        }

        /// <summary>
        /// Rounds to 2 decimals with Math.Round's default to-even rule. For example, 10.10 at 27
        /// gives 2.727, which becomes 2.73, and 0.50 at 5 gives 0.025, which becomes 0.02.
        /// </summary>
        private static decimal Vat((decimal net, decimal vat) line) => Math.Round(line.net * line.vat / 100, 2);
    }
}
