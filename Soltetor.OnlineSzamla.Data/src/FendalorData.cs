/*
 * Builds an invoice data XML file for one invoice stored in PostgreSQL. It reads from one of three
 * table layouts chosen by the connection's MainProgramName: "TH_Szamla", "Ber_Szamla", or any
 * other value, which uses raktar_mozgas_fej and its related tables. SzamlaXMLGeneralasa drives the
 * whole flow: it reads the header row and passes that same reader to the supplier and customer
 * builders. It then follows the chain of reversed documents, reads the lines and the per-VAT-rate
 * totals, and serializes the result. The payment method, unit of measure and product code category
 * helpers run per header or per line. CheckAdoszam is a standalone tax number validator.
 */
using Soltetor.Crypto;
using Soltetor.OnlineSzamla.Communication.Interfaces;
using Soltetor.Utils;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Soltetor.OnlineSzamla.Data
{
    /// <summary>
    /// Holds no state: every method takes the connection settings, an open reader or plain values
    /// as arguments and keeps nothing between calls.
    /// </summary>
    public static class FendalorData
    {
        /// <summary>
        /// Maps a payment method code to the invoice payment type by reading flag columns of the
        /// fizetesmod row in a fixed priority. bankkartya = 1 gives CARD even if keszpenzes is also
        /// 1. Otherwise keszpenzes = 1 gives CASH, and otherwise halasztott_fizetesu = 1 with
        /// keszpenzes = 0 gives TRANSFER. Each flag goes through its string form and int.Parse, so
        /// a NULL column, which converts to an empty string, throws FormatException instead of
        /// counting as 0.
        /// </summary>
        public static PaymentMethodType FizetesmodFajta(PostgresConnection pc, int fizmod_kod)
        {
            // Opens its own connection because SzamlaXMLGeneralasa calls this while its header
            // reader is still open on another connection, and an Npgsql connection runs only one
            // command at a time.
            using (var db = new NpgsqlConnection(pc.GetConnectionString()))
            {
                db.Open();
                // LIMIT 1 makes a duplicated kod harmless: only the first row returned is
                // examined.
                NpgsqlCommand comm = new NpgsqlCommand(@"SELECT * FROM fizetesmod WHERE kod = :kod LIMIT 1", db);
                comm.Parameters.AddWithValue("kod", fizmod_kod);
                using (NpgsqlDataReader reader = comm.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        if (int.Parse(reader["bankkartya"].ToString()) == 1) return PaymentMethodType.CARD;
                        if (int.Parse(reader["keszpenzes"].ToString()) == 1) return PaymentMethodType.CASH;
                        // A row with keszpenzes 0 and halasztott_fizetesu 0, or with keszpenzes
                        // set to any value other than 0 or 1, skips all three returns and reaches
                        // the OTHER fallback, the same as a missing row.
                        if (int.Parse(reader["keszpenzes"].ToString()) == 0 && int.Parse(reader["halasztott_fizetesu"].ToString()) == 1) return PaymentMethodType.TRANSFER;
                    }
                }
            }
            return PaymentMethodType.OTHER;
        }

        /// <summary>
        /// Returns the unit-of-measure name for a code, looked up in the table that belongs to the
        /// current program. It returns an empty string when no row matches, so the line then
        /// carries an empty unitOfMeasureOwn and nothing throws.
        /// </summary>
        public static string MennyisegiEgyseg(PostgresConnection pc,int mee_kod)
        {
            // A new connection is opened and closed on every call, and SzamlaXMLGeneralasa calls
            // this once per invoice line.
            using (var db = new NpgsqlConnection(pc.GetConnectionString()))
            {
                db.Open();
                NpgsqlCommand comm;
                // The meaning of the code depends on the program, and the line queries produce
                // mee_kod to match. Under TH_Szamla it is a szlaszov key that the line query found
                // by matching szlaszov.mee to the line's unit name, so the lookup returns a name
                // equal to that unit name. Under Ber_Szamla the line's szolgtetel code is passed
                // straight through and szolgtetel.mee comes back. Otherwise it is a
                // mennyisegi_egyseg kod.
                if (pc.MainProgramName == "TH_Szamla")
                {
                    comm = new NpgsqlCommand(@"SELECT mee as nev FROM szlaszov WHERE key = :kod LIMIT 1", db);
                }
                else if (pc.MainProgramName == "Ber_Szamla")
                {
                    comm = new NpgsqlCommand(@"SELECT mee as nev FROM szolgtetel WHERE kod = :kod LIMIT 1", db);
                }
                else
                {
                    comm = new NpgsqlCommand(@"SELECT lang_0000040e as nev FROM mennyisegi_egyseg WHERE kod = :kod LIMIT 1", db);
                }
                comm.Parameters.AddWithValue("kod", mee_kod);
                using (NpgsqlDataReader reader = comm.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // ToString on a NULL column yields an empty string, so a matching row with
                        // no name gives the same result as no row at all.
                        return reader["nev"].ToString();
                    }
                    else
                        return "";
                }
            }
        }

        /// <summary>
        /// Classifies a line type into a product code category. Types normal, kulfoldi_normal and
        /// egyszeru give SZJ. Any value in the numeric range raktarkeszlet to
        /// kulfoldi_raktarkeszlet inclusive, or raktarkeszlet_tobb_TB, gives VTSZ, and everything
        /// else gives OTHER. Because &amp;&amp; binds tighter than ||, the range test and the
        /// raktarkeszlet_tobb_TB test are separate alternatives, and the range covers every enum
        /// value between the two bounds. The TH_Szamla and Ber_Szamla line queries always supply 0,
        /// so their category is whichever branch the TetelTipus member with value 0 falls into.
        /// </summary>
        public static ProductCodeCategoryType Tetel_fajta(int tetel_tipus)
        {
            if (tetel_tipus == (int)TetelTipus.normal ||
                tetel_tipus == (int)TetelTipus.kulfoldi_normal ||
                tetel_tipus == (int)TetelTipus.egyszeru)
                return ProductCodeCategoryType.SZJ;
            else
                if (tetel_tipus >= (int)TetelTipus.raktarkeszlet &&
                    tetel_tipus <= (int)TetelTipus.kulfoldi_raktarkeszlet ||
                    tetel_tipus == (int)TetelTipus.raktarkeszlet_tobb_TB)
                    return ProductCodeCategoryType.VTSZ;
                else
                    return ProductCodeCategoryType.OTHER;
        }

        /// <summary>
        /// Builds the customer block from the current row of a header reader. That row must expose
        /// nev, telepules, iszam, cim, adoszam, adoszam_csoportos and both afa_mentes_forgalom
        /// flags. The address parts are trimmed and the name is taken as read. Which tax identifier
        /// is filled depends on the two flags: both "0" gives a domestic tax number split into its
        /// three parts. A "1" in afa_mentes_forgalom gives a third-country id, and otherwise a "1"
        /// in afa_mentes_forgalom_eu gives a community VAT number.
        /// </summary>
        public static CustomerInfoType GetCustomerInfoType(NpgsqlDataReader reader)
        {
            CustomerInfoType customerInfo = new CustomerInfoType
            {
                customerName = reader["nev"].ToString(),
                customerAddress = new AddressType
                {
                    Item = new SimpleAddressType
                    {
                        city = reader["telepules"].ToString().Trim(),
                        postalCode = reader["iszam"].ToString().Trim(),
                        additionalAddressDetail = reader["cim"].ToString().Trim()
                    }
                }
            };

            // Hyphens are removed only for the length and digit checks. With 12345678-4-02 the
            // stripped text is 12345678402: eleven characters, whose ninth character 4 is the VAT
            // code and whose last two characters 02 are the county code.
            string cAdo = reader["adoszam"].ToString();
            string strippedAdo = cAdo.Replace("-", "");
            int lenAdo = strippedAdo.Length;

            string cCszAdo = reader["adoszam_csoportos"].ToString();
            string strippedCszAdo = cCszAdo.Replace("-", "");
            int lenCszAdo = strippedCszAdo.Length;

            // An empty tax number leaves every tax field unset whatever the flags say. A NULL
            // column behaves the same way, because it converts to an empty string.
            if (cAdo != "")
            {
                // The flags are compared as text, so only an exact "0" in both columns takes the
                // domestic path. A value such as "2" in either column goes to the else branch,
                // matches neither "1" test and leaves the customer with no tax identifier.
                if (reader["afa_mentes_forgalom"].ToString() == "0" && reader["afa_mentes_forgalom_eu"].ToString() == "0")
                {
                    // A domestic number whose stripped length is not 11 is dropped: no tax number
                    // is set and nothing is logged.
                    if (lenAdo == 11)
                    {
                        // VAT code 4 is reported as a group member tax number; the customer tax
                        // number is then the group's own number (VAT code 5), if it has 11 digits.
                        if (strippedAdo.Substring(8, 1) == "4")
                        {
                            customerInfo.groupMemberTaxNumber = new TaxNumberType
                            {
                                taxpayerId = strippedAdo.Substring(0, 8),
                                vatCode = strippedAdo.Substring(8, 1),
                                countyCode = strippedAdo.Substring(9, 2)
                            };
                            // The group number is used only if it also strips to 11 characters and
                            // carries VAT code 5. Otherwise the customer gets a group member
                            // number but no customerTaxNumber. The TH_Szamla and Ber_Szamla header
                            // queries supply '' for adoszam_csoportos, so for them this branch
                            // never fills customerTaxNumber.
                            if (lenCszAdo == 11 && strippedCszAdo.Substring(8, 1) == "5")
                            {
                                customerInfo.customerTaxNumber = new TaxNumberType
                                {
                                    taxpayerId = strippedCszAdo.Substring(0, 8),
                                    vatCode = strippedCszAdo.Substring(8, 1),
                                    countyCode = strippedCszAdo.Substring(9, 2)
                                };
                            }
                        }                        
                        else if (strippedAdo.Substring(8, 1) != "5")
                        {
                            customerInfo.customerTaxNumber = new TaxNumberType
                            {
                                taxpayerId = strippedAdo.Substring(0, 8),
                                vatCode = strippedAdo.Substring(8, 1),
                                countyCode = strippedAdo.Substring(9, 2)
                            };
                        }
                    }
                }
                else
                {
                    // The raw text is passed on with its hyphens. If both flags are "1", the
                    // third-country id wins and the community VAT number stays empty.
                    if (reader["afa_mentes_forgalom"].ToString() == "1")
                        customerInfo.thirdStateTaxId = cAdo;
                    else if (reader["afa_mentes_forgalom_eu"].ToString() == "1")
                        customerInfo.communityVatNumber = cAdo;
                }
            }

            return customerInfo;
        }

        /// <summary>
        /// Builds the supplier block. Name and address come from the header's kiallito_sorok text
        /// when all four parts can be found there; otherwise all four come from tulajdonos
        /// together, so the two sources are never mixed. The tax number, community VAT number and
        /// group member number always come from tulajdonos. The TH_Szamla and Ber_Szamla header
        /// queries supply '' for kiallito_sorok, so for them the name and address always come from
        /// tulajdonos.
        /// </summary>
        public static SupplierInfoType GetSupplierInfoType(NpgsqlDataReader reader,Tulajdonos tulajdonos)
        {
            string ts_nev1 = string.Empty;
            string ts_iszam = string.Empty;
            string ts_telepules = string.Empty;
            string ts_utca = string.Empty;

            // act = 2 records that the previous row was the Cím row, so the next row of at least
            // three characters is taken as the street.
            int act = 0;
            // Kiállító soraiból adatok
            foreach (string row in reader["kiallito_sorok"].ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A row shorter than three characters is skipped entirely and does not use up the
                // pending street slot.
                if (row.Length >= 3)
                {
                    // The name starts at the seventh character, so Substring(6) needs a Név row of
                    // at least six characters.
                    if (row.Substring(0, 3) == "Név") ts_nev1 = row.Substring(6);

                    // This check comes before the Cím check, so on the Cím row itself act is not
                    // yet 2. The street is therefore taken from the following row, with its first
                    // two characters dropped.
                    if (act == 2)
                    {
                        ts_utca = row.Substring(2);
                        act = 0;
                    }

                    // The postal code is the four characters starting at the seventh, and the city
                    // is everything from the twelfth, so the row needs at least eleven characters.
                    // A row made of "Cím:", two spaces, four digits, a space and a city name
                    // yields those four digits and that city name.
                    if (row.Substring(0, 3) == "Cím")
                    {
                        ts_iszam = row.Substring(6, 4);
                        ts_telepules = row.Substring(11);
                        act = 2;
                    }
                }
            }
            // When any one part is missing, the fallback replaces all four values, including those
            // that were found.
            if (ts_nev1 == "" || ts_utca == "" || ts_iszam == "" || ts_telepules == "")
            {
                ts_nev1 = tulajdonos.TulajdonosNev1;
                ts_iszam = tulajdonos.TulajdonosIszam;
                ts_telepules = tulajdonos.TulajdonosTelepules;
                ts_utca = tulajdonos.TulajdonosUtca;
            }

            // The tax number parts are copied from tulajdonos without validation.
            // individualExemption is true exactly when the VAT code part is "1". The country code
            // is fixed to HU.
            var supplierInfo = new SupplierInfoType
            {
                supplierTaxNumber = new TaxNumberType
                {
                    taxpayerId = tulajdonos.TulajdonosAdoszam1,
                    vatCode = tulajdonos.TulajdonosAdoszam2,
                    countyCode = tulajdonos.TulajdonosAdoszam3
                },
                supplierName = ts_nev1.Trim(),
                supplierAddress = new AddressType
                {
                    Item = new SimpleAddressType
                    {
                        countryCode = "HU",
                        postalCode = ts_iszam.Trim(),
                        city = ts_telepules.Trim(),
                        additionalAddressDetail = ts_utca.Trim()
                    }
                },
                individualExemption = tulajdonos.TulajdonosAdoszam2 == "1"
            };

            // Közösségi adószám
            if (tulajdonos.KozossegiAdoszam != "")
            {
                supplierInfo.communityVatNumber = tulajdonos.KozossegiAdoszam;
            }

            // Csoportos adoszám
            if (tulajdonos.TulajdonosAdoszamCsoportos != "")
            {
                // The group member number is added whenever the combined group tax number text is
                // non-empty, using its three stored parts.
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
        /// Validates an 11-digit tax number and returns 0 when it passes. Otherwise it returns the
        /// code of the first failing check, in this order: -1 wrong length after removing
        /// whitespace and hyphens; -2 not parseable as a number; -3 ninth digit (the VAT code)
        /// outside 1 to 5; -4 county code outside the accepted set; -5 wrong check digit.
        /// </summary>
        public static int CheckAdoszam(string cAdo)
        {
            int[] weights = new int[] { 9, 7, 3, 1 };
            int ossz = 0;

            // Whitespace and hyphens are removed wherever they occur, so 12345678-4-02, 12345678 4
            // 02 and 12345678402 are checked the same way.
            cAdo = Regex.Replace(cAdo,"\\s|-",""); //téres, kötőjel eleiminálása

            if (cAdo.Length != 11) return -1;
            long dum;
            if (!long.TryParse(cAdo, out dum)) return -2;
            if (cAdo[8] != '1' && cAdo[8] != '2' && cAdo[8] != '3' && cAdo[8] != '4' && cAdo[8] != '5') return -3;
            // Accepted county codes are 02 to 20, 22 to 44 and 51: a value passes as soon as any
            // one of the three conditions below is false. For 21 all three are true, so 21 is
            // rejected, as are 00, 01, 45 to 50 and 52 to 99.
            int k = int.Parse(cAdo.Substring(9, 2));
            if ((k <= 1 || k >= 21) && (k <= 21 || k >= 45) && k != 51) return -4;

            // Ellenőrző szám kiszámítása              
            for (int i = 0; i < 7; i++)
            {
                // The first seven digits are weighted 9, 7, 3, 1, 9, 7, 3 by cycling through
                // weights. For 1234567 the products are 9, 14, 9, 4, 45, 42 and 21, which sum to
                // 144.
                ossz += int.Parse(cAdo[i].ToString()) * weights[i % 4];
            }
            // The eighth digit must equal (10 - sum mod 10) mod 10. For the sum 144 that is (10 -
            // 4) mod 10 = 6, so 12345676-4-02 passes. The outer mod turns a sum ending in 0 into
            // check digit 0 rather than 10.
            if (int.Parse(cAdo[7].ToString()) != (10 - ossz % 10) % 10)
            {
                return -5;
            }
            return 0;
        }

        /// <summary>
        /// Writes the invoice whose header key is fejKod to invoiceFileName. operation reports
        /// whether it is a new invoice (CREATE) or a reversal (STORNO). If no header row matches,
        /// no file is written and operation stays CREATE. Date parse failures go to LogInfo and
        /// processing continues with DateTime.MinValue. An unparseable number or a missing column
        /// throws out of the method, and because every parse runs before the file is opened, no
        /// file is written in that case.
        /// </summary>
        public static void SzamlaXMLGeneralasa(PostgresConnection pc,Tulajdonos tulajdonos,string invoiceFileName,int fejKod,Action<string> LogInfo,out OperationType operation)
        {
            // Set before any work, so every way out, including a missing header row, leaves
            // operation defined.
            operation = OperationType.CREATE;
            // This connection keeps the header reader open for the whole build. The chain, line
            // and summary queries and the helper lookups each run on their own connection, because
            // Npgsql allows only one active command per connection.
            using (NpgsqlConnection con = new NpgsqlConnection(pc.GetConnectionString()))
            {
                con.Open();
                NpgsqlCommand comm;
                // The TH_Szamla and Ber_Szamla queries return the same column names as the default
                // query and fill the columns their szamla table lacks with constants. These are
                // HUF at rate 1, no discount, both exemption flags 0, an empty group tax number
                // and empty issuer rows. The reversed document key is found by matching
                // szamla_sztornobizonylat to another invoice's number and defaults to 0. The
                // delivery period is the earliest and latest tetel_datum1 of the invoice's lines,
                // converted with to_date using the YYYY.MM.DD. pattern.
                if (pc.MainProgramName == "TH_Szamla")
                {
                    comm = new NpgsqlCommand(@"SELECT rmf.kod, rmf.szamla_datum as datum, '0:0:0' as ido, rmf.szamla_bizonylatszam as bizonylatszam, '' as c_userid,
                                'HUF' as deviza_nev, 1 as deviza_arfolyam, rmf.szamla_teljdatum as telj_datum, rmf.szamla_fizhatdatum as fiz_hatarido, 
                                rmf.szamla_fizmodkod as fizetesmod_kod, 5 as bizonylat_fajta, rmf.szamla_datum as kelte, rmf.szamla_datum as c_date, '0:0:0' as c_time,
                                rmf.szamla_brutto as brutto_arbevetel_vegosszeg, rmf.szamla_brutto as brutto_arbevetel_vegosszeg_huf,
                                rmf.szamla_brutto-rmf.szamla_afa as netto_arbevetel_vegosszeg, rmf.szamla_brutto-rmf.szamla_afa as netto_arbevetel_vegosszeg_huf,
                                rmf.szamla_afa as afa_arbevetel_vegosszeg_huf, rmf.szamla_afa as afa_arbevetel_vegosszeg,
                                0 as netto_kedvezmeny, 0 as netto_kedvezmeny_huf, rmf.nav_kuldendo, 
                                coalesce((SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)),0) as sztornozott_bizonylat_kod, 
                                0 as afa_mentes_forgalom, 0 as afa_mentes_forgalom_eu, 1 as folyamatos, 
                                to_date((SELECT MIN(tetel_datum1) FROM tetel WHERE fej_kod = rmf.kod), 'YYYY.MM.DD.') as folyamatos_idoszak1, 
                                to_date((SELECT MAX(tetel_datum1) FROM tetel WHERE fej_kod = rmf.kod), 'YYYY.MM.DD.') as folyamatos_idoszak2, 
                                rmf.szamla_partnernev as nev, 0 as gyujtoszamla_formatum_szallito, 'Magyarország' as orszag, rmf.szamla_partnerpiszam as iszam,
                                rmf.szamla_partnertelepules as telepules, rmf.szamla_partnerutca as cim, rmf.szamla_partneradoszam as adoszam, '' as adoszam_csoportos, 
                                '' as kiallito_sorok
                           FROM szamla rmf 
                          WHERE rmf.kod = :fejKod
                          LIMIT 1", con);
                }
                else if (pc.MainProgramName == "Ber_Szamla")
				{
                    // Differs from the TH_Szamla query in linking lines through tetel_szamla_kod
                    // instead of fej_kod, and in reading the partner postal code from
                    // szamla_partneriszam.
                    comm = new NpgsqlCommand(@"SELECT rmf.kod, rmf.szamla_datum as datum, '0:0:0' as ido, rmf.szamla_bizonylatszam as bizonylatszam, '' as c_userid,
                                'HUF' as deviza_nev, 1 as deviza_arfolyam, rmf.szamla_teljdatum as telj_datum, rmf.szamla_fizhatdatum as fiz_hatarido, 
                                rmf.szamla_fizmodkod as fizetesmod_kod, 5 as bizonylat_fajta, rmf.szamla_datum as kelte, rmf.szamla_datum as c_date, '0:0:0' as c_time,
                                rmf.szamla_brutto as brutto_arbevetel_vegosszeg, rmf.szamla_brutto as brutto_arbevetel_vegosszeg_huf,
                                rmf.szamla_brutto-rmf.szamla_afa as netto_arbevetel_vegosszeg, rmf.szamla_brutto-rmf.szamla_afa as netto_arbevetel_vegosszeg_huf,
                                rmf.szamla_afa as afa_arbevetel_vegosszeg_huf, rmf.szamla_afa as afa_arbevetel_vegosszeg,
                                0 as netto_kedvezmeny, 0 as netto_kedvezmeny_huf, rmf.nav_kuldendo, 
                                coalesce((SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)),0) as sztornozott_bizonylat_kod, 
                                0 as afa_mentes_forgalom, 0 as afa_mentes_forgalom_eu, 1 as folyamatos, 
                                to_date((SELECT MIN(tetel_datum1) FROM tetel WHERE tetel_szamla_kod = rmf.kod), 'YYYY.MM.DD.') as folyamatos_idoszak1, 
                                to_date((SELECT MAX(tetel_datum1) FROM tetel WHERE tetel_szamla_kod = rmf.kod), 'YYYY.MM.DD.') as folyamatos_idoszak2, 
                                rmf.szamla_partnernev as nev, 0 as gyujtoszamla_formatum_szallito, 'Magyarország' as orszag, rmf.szamla_partneriszam as iszam,
                                rmf.szamla_partnertelepules as telepules, rmf.szamla_partnerutca as cim, rmf.szamla_partneradoszam as adoszam, '' as adoszam_csoportos, 
                                '' as kiallito_sorok
                           FROM szamla rmf 
                          WHERE rmf.kod = :fejKod
                          LIMIT 1", con);
				}
				else
				{                
					// Because of the INNER JOIN, a raktar_mozgas_fej header without a matching
					// bizonylatszoveg_fej row returns no row, and no file is produced.
					comm = new NpgsqlCommand(@"SELECT rmf.kod, rmf.datum, rmf.ido, rmf.bizonylatszam, rmf.c_userid,
                                trim(rmf.deviza_nev) as deviza_nev,
                                rmf.deviza_arfolyam, rmf.telj_datum, rmf.fiz_hatarido, rmf.fizetesmod_kod, 
                                rmf.bizonylat_fajta, rmf.kelte, rmf.c_date, rmf.c_time,
                                rmf.brutto_arbevetel_vegosszeg, rmf.brutto_arbevetel_vegosszeg_huf,
                                rmf.netto_arbevetel_vegosszeg, rmf.netto_arbevetel_vegosszeg_huf,
                                rmf.afa_arbevetel_vegosszeg_huf, rmf.afa_arbevetel_vegosszeg,
                                rmf.netto_kedvezmeny, rmf.netto_kedvezmeny_huf, rmf.nav_kuldendo, 
                                rmf.sztornozott_bizonylat_kod,
                                rmf.afa_mentes_forgalom, rmf.afa_mentes_forgalom_eu,
                                rmf.folyamatos, rmf.folyamatos_idoszak1, rmf.folyamatos_idoszak2, 
                                bsz.partner_nev as nev, bsz.gyujtoszamla_formatum_szallito, bsz.partner_orszag as orszag, bsz.partner_iszam as iszam,
                                bsz.partner_telepules as telepules, bsz.partner_cim as cim, bsz.partner_adoszam as adoszam,bsz.partner_adoszam_csoportos as adoszam_csoportos, 
                                bsz.kiallito_sorok
                           FROM raktar_mozgas_fej rmf 
                           INNER JOIN bizonylatszoveg_fej bsz ON (rmf.kod = bsz.fej_kod)
                          WHERE rmf.kod = :fejKod
                          LIMIT 1", con);
                 }
                comm.Parameters.AddWithValue("fejKod",fejKod);
                using (NpgsqlDataReader reader = comm.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // fejKod2 is read back from the row and keys the line and summary queries.
                        // Since the WHERE filters on kod, it equals fejKod.
                        var fejKod2 = int.Parse(reader["kod"].ToString());

                        DateTime issueDate,deliveryDate,paymentDeadline;
                        DateTime folyamatos_idoszak1 = DateTime.MinValue;
                        DateTime folyamatos_idoszak2 = DateTime.MinValue;
                        // Spaces are removed before parsing, so a string form laid out as
                        // "yyyy.MM.dd. H:mm:ss" matches the pattern. On failure TryParseExact
                        // leaves DateTime.MinValue, which is still written into the invoice with
                        // its Specified flag set.
                        if (!DateTime.TryParseExact(reader["kelte"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out issueDate))
                        {
                            LogInfo($"{reader["bizonylatszam"].ToString()} számú számla kelte nem értelmezhető dátumként! Kelte: {reader["kelte"].ToString().Replace(" ", "")}");
                        }
                        if (!DateTime.TryParseExact(reader["telj_datum"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out deliveryDate))
                        {
                            LogInfo($"{reader["bizonylatszam"].ToString()} számú számla teljesítés dátuma nem értelmezhető dátumként! Telj_datum: {reader["telj_datum"].ToString().Replace(" ", "")}");
                        }
                        if (!DateTime.TryParseExact(reader["fiz_hatarido"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out paymentDeadline))
                        {
                            LogInfo($"{reader["bizonylatszam"].ToString()} számú számla fizetési határideje nem értelmezhető dátumként! Fiz_hatarido: {reader["fiz_hatarido"].ToString().Replace(" ", "")}");
                        }
                        // The period is used only when both ends are non-empty. A NULL end
                        // converts to an empty string and disables it, as happens in the TH_Szamla
                        // and Ber_Szamla queries when the invoice has no lines and MIN and MAX
                        // return NULL.
                        bool isPeriodValid = reader["folyamatos_idoszak1"].ToString() != "" && reader["folyamatos_idoszak2"].ToString() != "";
                        if (isPeriodValid)
                        {
                            if (!DateTime.TryParseExact(reader["folyamatos_idoszak1"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out folyamatos_idoszak1)) LogInfo($"{reader["bizonylatszam"].ToString()} számú számla folyamatos_idoszak1 nem értelmezhető dátumként ({reader["folyamatos_idoszak1"].ToString()})");
                            if (!DateTime.TryParseExact(reader["folyamatos_idoszak2"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out folyamatos_idoszak2)) LogInfo($"{reader["bizonylatszam"].ToString()} számú számla folyamatos_idoszak2 nem értelmezhető dátumként ({reader["folyamatos_idoszak2"].ToString()})");
                        }
                        // Számla létrehozása
                        Invoice invoice = new Invoice();
                        // The head combines the supplier and customer blocks, both built from this
                        // same header row, with the invoice data. Category, appearance and the
                        // self-billing and cash accounting indicators are fixed values.
                        InvoiceExchangeType invoiceExchange = new InvoiceExchangeType();
                        invoiceExchange.invoiceHead = new InvoiceHeadType
                        {
                            supplierInfo = GetSupplierInfoType(reader, tulajdonos),
                            customerInfo = GetCustomerInfoType(reader),
                            invoiceData = new InvoiceDataType
                            {
                                invoiceNumber = reader["bizonylatszam"].ToString(),
                                invoiceCategory = InvoiceCategoryType.NORMAL,
                                invoiceIssueDate = issueDate,
                                invoiceIssueDateSpecified = true,
                                invoiceDeliveryDate = deliveryDate,
                                invoiceDeliveryDateSpecified = true,                                
                                invoiceAccountingDeliveryDate = deliveryDate,
                                invoiceAccountingDeliveryDateSpecified = true,
                                currencyCode = reader["deviza_nev"].ToString(),
                                selfBillingIndicator = false,
                                // Only KerRend's fizetesmod table maps the header's payment code.
                                paymentMethod = pc.MainProgramName == "TH_Szamla" || pc.MainProgramName == "Ber_Szamla" ? PaymentMethodType.TRANSFER : FizetesmodFajta(pc, int.Parse(reader["fizetesmod_kod"].ToString())),
                                paymentMethodSpecified = true,
                                paymentDate = paymentDeadline,
                                paymentDateSpecified = true,
                                cashAccountingIndicator = false,
                                invoiceAppearance = InvoiceAppearanceType.PAPER
                            }
                        };
                        // The exchange rate is written only when it differs from 1, so the
                        // constant rate 1 of the TH_Szamla and Ber_Szamla layouts never appears.
                        // decimal.Parse reads the value's string form using the current culture.
                        if (decimal.Parse(reader["deviza_arfolyam"].ToString()) != 1)
                        {
                            invoiceExchange.invoiceHead.invoiceData.exchangeRate = decimal.Parse(reader["deviza_arfolyam"].ToString());
                            invoiceExchange.invoiceHead.invoiceData.exchangeRateSpecified = true;

                        }
                        // With a valid period, the period end overwrites the accounting delivery
                        // date set in the initializer, while invoiceDeliveryDate stays the
                        // header's telj_datum.
                        if (isPeriodValid)
                        {
                            invoiceExchange.invoiceHead.invoiceData.invoiceDeliveryPeriodStart = folyamatos_idoszak1;
                            invoiceExchange.invoiceHead.invoiceData.invoiceDeliveryPeriodEnd = folyamatos_idoszak2;
                            invoiceExchange.invoiceHead.invoiceData.invoiceDeliveryPeriodStartSpecified = true;
                            invoiceExchange.invoiceHead.invoiceData.invoiceDeliveryPeriodEndSpecified = true;
                            invoiceExchange.invoiceHead.invoiceData.invoiceAccountingDeliveryDate = folyamatos_idoszak2;
                        }                        

                        // Collects the line counts of every earlier document in the reversal chain
                        // and becomes the base for the line number references further down.
                        int sortSorszam = 0;

                        // Ha sztornozott bizonylat van
                        int sztornozott_kod = int.Parse(reader["sztornozott_bizonylat_kod"].ToString());
                        int uj_fejkod = 0;
                        int sztornozott_bizonylat_kuldes = 0;
                        // Addig megyünk felfelé, amíg nem kapunk olyat, amihez nincs bizonylatszáma, vagy nem talál rekordot
                        string sztornozott_bizonylat = "";
                        // The walk starts from the document this header reverses and keeps moving
                        // to the document that one reverses. Each step overwrites uj_fejkod,
                        // sztornozott_bizonylat and sztornozott_bizonylat_kuldes, so after the
                        // loop they describe the last document reached, while sortSorszam keeps
                        // the sum of all their line counts. Example: C reverses B, B reverses A,
                        // and each has 3 lines. The walk visits B (sum 3), then A (sum 6, no
                        // further reference), so C references A's number and its line references
                        // start at 7.
                        if (sztornozott_kod > 0)
                        {
                            using (var chainDb = new NpgsqlConnection(pc.GetConnectionString()))
                            {
                                chainDb.Open();
                                while (true)
                                {
                                    NpgsqlCommand chainComm;
                                    if (pc.MainProgramName == "TH_Szamla")
                                    {
                                        // The line count comes from an INNER JOIN, so a document
                                        // with no lines returns no row and stops the walk as if it
                                        // did not exist. The LEFT JOIN counts nav_invoices rows
                                        // with status DONE, so that count is nonzero exactly when
                                        // such a row exists.
                                        chainComm = new NpgsqlCommand(@"SELECT rmf.kod, 
                                             (SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)) as sztornozott_bizonylat_kod, 
                                             rmf.szamla_bizonylatszam as bizonylatszam, count(rm.*) as sztornozott_bizonylat_tetelei, count(ni.*) as sztornozott_bizonylat_eredmennyel_kuldott
                                             FROM szamla rmf 
                                            INNER JOIN tetel rm ON rmf.kod = rm.fej_kod
                                             LEFT JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE'
                                            WHERE rmf.kod = :fejKod
                                            GROUP BY 1,2,3", chainDb);
                                    }
                                    else if (pc.MainProgramName == "Ber_Szamla")
									{
                                        chainComm = new NpgsqlCommand(@"SELECT rmf.kod, 
                                             (SELECT kod FROM szamla WHERE (szamla.szamla_bizonylatszam = rmf.szamla_sztornobizonylat) AND (rmf.szamla_sztornozo = true)) as sztornozott_bizonylat_kod, 
                                             rmf.szamla_bizonylatszam as bizonylatszam, count(rm.*) as sztornozott_bizonylat_tetelei, count(ni.*) as sztornozott_bizonylat_eredmennyel_kuldott
                                             FROM szamla rmf 
                                            INNER JOIN tetel rm ON rmf.kod = rm.tetel_szamla_kod
                                             LEFT JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE'
                                            WHERE rmf.kod = :fejKod
                                            GROUP BY 1,2,3", chainDb);
                                    }
                                    else
									{
                                        // The default layout reads the reversed key straight from
                                        // raktar_mozgas_fej and counts that document's
                                        // raktar_mozgas rows.
                                        chainComm = new NpgsqlCommand(@"SELECT rmf.kod, rmf.sztornozott_bizonylat_kod, rmf.bizonylatszam, count(rm.*) as sztornozott_bizonylat_tetelei, count(ni.*) as sztornozott_bizonylat_eredmennyel_kuldott
                                             FROM raktar_mozgas_fej rmf 
                                            INNER JOIN raktar_mozgas rm ON rmf.kod = rm.fej_kod
                                             LEFT JOIN nav_invoices ni ON ni.fej_kod = rmf.kod AND ni.invoice_status = 'DONE'
                                            WHERE rmf.kod = :fejKod
                                            GROUP BY 1,2,3", chainDb);
                                    }
                                    chainComm.Parameters.AddWithValue("fejKod", sztornozott_kod);
                                    using (NpgsqlDataReader chainReader = chainComm.ExecuteReader())
                                    {
                                        if (chainReader.Read())
                                        {
                                            sortSorszam += int.Parse(chainReader["sztornozott_bizonylat_tetelei"].ToString());
                                            uj_fejkod = int.Parse(chainReader["kod"].ToString());
                                            sztornozott_bizonylat = chainReader["bizonylatszam"].ToString();
                                            // TryParse sets sztornozott_kod to 0 when the subquery
                                            // yields NULL, which makes this document the last one
                                            // visited.
                                            int.TryParse(chainReader["sztornozott_bizonylat_kod"].ToString(), out sztornozott_kod);
                                            sztornozott_bizonylat_kuldes = int.Parse(chainReader["sztornozott_bizonylat_eredmennyel_kuldott"].ToString());
                                            // Without a further reference the loop stops here. A
                                            // reference that finds no row stops it through the
                                            // else branch, keeping the values from the previous
                                            // step.
                                            if (sztornozott_kod == 0) break;
                                        }
                                        else
                                            break;
                                    }
                                }
                            }     
                        }

                        // Érvénytelenítés volt
                        if (uj_fejkod != 0)
                        {
                            // The invoice counts as a reversal only when the walk read at least
                            // one row. A nonzero reversed key that points to a missing or
                            // line-less document leaves the operation as CREATE.
                            operation = OperationType.STORNO;
                        }
                        int soft_sorszam = sortSorszam;

                        // modifyWithoutMaster is true when the referenced original has no DONE row
                        // in nav_invoices, and the modification date reuses this invoice's issue
                        // date.
                        if (uj_fejkod != 0)
                        {
                            DateTime creationTimestamp;
                            // Joins the first 11 characters of c_date (spaces removed), which are
                            // the yyyy.MM.dd. date part, with c_time. The result is parsed with
                            // H:m:s, which accepts single digits, so the TH_Szamla and Ber_Szamla
                            // constant '0:0:0' parses as midnight. Substring requires c_date to be
                            // at least 11 characters long after space removal.
                            var creationDateTimeText = reader["c_date"].ToString().Replace(" ", "").Substring(0, 11) + reader["c_time"].ToString();
                            if (!DateTime.TryParseExact(creationDateTimeText, "yyyy.MM.dd.H:m:s", null, DateTimeStyles.None, out creationTimestamp)) LogInfo($"{reader["bizonylatszam"].ToString()} számú számla létrehozás dátuma nem értelmezhető dátumként");
                            // Szoftverben sztornózás
                            invoiceExchange.invoiceReference = new InvoiceReferenceType
                            {
                                originalInvoiceNumber = sztornozott_bizonylat,
                                modificationIssueDate = issueDate,
                                modificationTimestamp = creationTimestamp,
                                modifyWithoutMaster = sztornozott_bizonylat_kuldes == 0
                            };
                        }

                        // Line count and line rows get their own connection, opened while the
                        // header reader is still open.
                        using (var lineDb = new NpgsqlConnection(pc.GetConnectionString()))
                        {
                            lineDb.Open();

                            // Darabszám meghatározása
                            NpgsqlCommand countComm;
                            if (pc.MainProgramName == "TH_Szamla")
                            {
                                countComm = new NpgsqlCommand(@"SELECT COUNT(*)
                                    FROM tetel rm
                                    WHERE rm.fej_kod = :kod", lineDb);
                            }
                            else if (pc.MainProgramName == "Ber_Szamla")
								{
								countComm = new NpgsqlCommand(@"SELECT COUNT(*)
                                    FROM tetel rm
                                    WHERE rm.tetel_szamla_kod = :kod", lineDb);
								}
							else
								{
                                countComm = new NpgsqlCommand(@"SELECT COUNT(*)
                                    FROM raktar_mozgas rm, bizonylatszoveg bsz, afa_kulcs
                                    WHERE rm.kod = bsz.sor_kod
                                      AND rm.afakulcs = afa_kulcs.kod
                                      AND rm.fej_kod = :kod and fobizonylaton_nem_jelenik_meg = 0", lineDb);
                            }
                            countComm.Parameters.AddWithValue("kod", fejKod2);
                            // COUNT(*) returns a PostgreSQL bigint, which arrives as a boxed long,
                            // so this unboxing cast matches it.
                            long darabszam = (long)countComm.ExecuteScalar();
                            // Tételek
                            NpgsqlCommand lineComm;
                            // The TH_Szamla and Ber_Szamla line queries map tetel columns onto the
                            // default column names and fill the rest with constants. These are
                            // line type 0, no reverse charge, no exemption, no EKAER number and an
                            // empty original delivery date, so these lines never get aggregate
                            // line data. VAT is the stored tetel_afa and the gross amount is net
                            // plus VAT. Neither query has an ORDER BY, so line numbers follow
                            // whatever order the database returns.
                            if (pc.MainProgramName == "TH_Szamla")
                            {
                                lineComm = new NpgsqlCommand(@"SELECT rm.tetel_kod as kod, rm.tetel_mennyiseg as mennyiseg, 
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
                                rm.tetel_afakulcs as AFA_szazalek, 0 as AFA_mentes, sign(rm.tetel_osszeg) as elojel
                                    FROM tetel rm
                                    WHERE rm.fej_kod = :kod", lineDb);
                            }
                            else if (pc.MainProgramName == "Ber_Szamla")
							{
                                lineComm = new NpgsqlCommand(@"SELECT rm.tetel_szolgtetel as kod, rm.tetel_mennyiseg as mennyiseg, 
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
                                rm.tetel_afakulcs as AFA_szazalek, 0 as AFA_mentes, sign(rm.tetel_osszeg) as elojel
                                    FROM tetel rm
                                    WHERE rm.tetel_szamla_kod = :kod", lineDb);
							}
							else
							{
                                // Includes only lines that have a bizonylatszoveg row and a
                                // matching afa_kulcs, and leaves out lines flagged
                                // fobizonylaton_nem_jelenik_meg. Rows are sorted by VAT key, then
                                // original delivery date, then positive before negative amounts,
                                // then key, and this order fixes the line numbers. VAT amounts are
                                // gross minus net. PostgreSQL folds unquoted aliases such as
                                // AFA_szazalek to lower case, which is the name read in the loop.
                                lineComm = new NpgsqlCommand(@"SELECT rm.kod, rm.mennyiseg, 
                                rm.netto_arbevetel, 
                                rm.netto_arbevetel_huf, rm.brutto_arbevetel_huf, rm.brutto_arbevetel, rm.tetel_tipus,
                                rm.netto_egysegar, rm.netto_egysegar_huf, rm.fej_kod, rm.mennyiseg_szamlazva,
                                rm.szallito_szama, rm.szallitos_tetel_kod, rm.csak_fobizonylat_tetel, rm.mee_kod, 
                                rm.eredeti_szallito_telj_datum,
                                rm.brutto_arbevetel_huf - rm.netto_arbevetel_huf as afa_arbevetel_huf,
                                rm.brutto_arbevetel - rm.netto_arbevetel as afa_arbevetel, afa_kulcs.forditott_adozas, rm.ekaer_szam,
                                bsz.nev, bsz.sor2, bsz.sor3, bsz.sor4, bsz.tetel_azonosito_kod, bsz.mee, bsz.afa_leiras, bsz.nev_teljes, bsz.szoveges_kod,
                                afa_kulcs.afakulcs as AFA_szazalek, afa_kulcs.mentes as AFA_mentes, sign(rm.netto_arbevetel) as elojel
                                    FROM raktar_mozgas rm, bizonylatszoveg bsz, afa_kulcs
                                    WHERE rm.kod = bsz.sor_kod
                                      AND rm.afakulcs = afa_kulcs.kod
                                      AND rm.fej_kod = :kod and fobizonylaton_nem_jelenik_meg = 0
                                    ORDER BY rm.afakulcs asc, rm.eredeti_szallito_telj_datum asc, sign(rm.netto_arbevetel) desc, rm.kod asc", lineDb);
                            }
                            lineComm.Parameters.AddWithValue("kod", fejKod2);
                            var items = new List<LineType>();
                            // sorszam numbers the lines from 1 in read order. soft_sorszam numbers
                            // the same lines, continuing after the reversal chain's line total.
                            int sorszam = 0;
                            using (NpgsqlDataReader lineReader = lineComm.ExecuteReader())
                            {
                                while (lineReader.Read())
                                {
                                    sorszam++;

                                    var vatRate = new VatRateType();
                                    // The unboxing cast needs an int column: the queries supply an
                                    // integer constant or the afa_kulcs column, and any other type
                                    // throws InvalidCastException. Reverse charge takes precedence
                                    // over exemption. Only the remaining lines carry a rate,
                                    // stored as a fraction, so 27 becomes 0.27.
                                    if ((int) lineReader["forditott_adozas"] == 1)
                                    {
                                        vatRate.ItemElementName = ItemChoiceType1.vatDomesticReverseCharge;
                                        vatRate.Item = true;
                                    }
                                    else if ((int) lineReader["afa_mentes"] == 1)
                                    {
                                        vatRate.ItemElementName = ItemChoiceType1.vatOutOfScope;
                                        vatRate.Item = true;
                                    }
                                    else
                                    {
                                        vatRate.ItemElementName = ItemChoiceType1.vatPercentage;
                                        vatRate.Item = decimal.Parse(lineReader["afa_szazalek"].ToString()) / 100;
                                    }

                                    DateTime lineDeliveryDate;
                                    // A line gets aggregate line data only when its original
                                    // delivery date parses. The empty string supplied by the
                                    // TH_Szamla and Ber_Szamla queries never parses.
                                    var isDateValid = DateTime.TryParseExact(lineReader["eredeti_szallito_telj_datum"].ToString().Replace(" ", ""), "yyyy.MM.dd.H:mm:ss", null, DateTimeStyles.None, out lineDeliveryDate);

                                    // The stored identifier first goes through
                                    // ProductCodeValueModerate. The productCodes array is written
                                    // only if the result passes IsValidProductCode; otherwise the
                                    // line carries no product code.
                                    string productCodeValue = ProductCodeValidator.ProductCodeValueModerate(lineReader["Tetel_azonosito_kod"].ToString());
                                    bool isValidCode = ProductCodeValidator.IsValidProductCode(productCodeValue);

                                    LineModificationReferenceType lineModificationReference = null;
                                    // On a reversal, each line references a line number beyond the
                                    // chain's total, with operation CREATE. For an ordinary
                                    // invoice the reference stays null.
                                    if (uj_fejkod != 0)
                                    {
                                        soft_sorszam++;
                                        lineModificationReference = new LineModificationReferenceType
                                        {
                                            lineNumberReference = soft_sorszam.ToString(),
                                            lineOperation = LineOperationType.CREATE
                                        };
                                    }

                                    // Each line is a normal line with amounts in the invoice
                                    // currency, except that the VAT amount is also given in HUF.
                                    // advanceIndicator and depositIndicator both test the same
                                    // tetel_tipus value. The unit name is looked up per line on a
                                    // fresh connection, with an unparseable mee_kod sent as 0.
                                    items.Add(new LineType
                                    {
                                        lineNumber = sorszam.ToString(),
                                        lineModificationReference = lineModificationReference,
                                        advanceIndicator = int.Parse(lineReader["tetel_tipus"].ToString()) == (int)TetelTipus.elolegszamla,
                                        productCodes = isValidCode ? new ProductCodeType[] { new ProductCodeType
                                        {
                                            ItemElementName = ItemChoiceType.productCodeValue,
                                            Item = productCodeValue,
                                            productCodeCategory = Tetel_fajta(int.Parse(lineReader["tetel_tipus"].ToString()))
                                        }} : null,
                                        lineDescription = lineReader["nev_teljes"].ToString(),
                                        quantity = decimal.Parse(lineReader["mennyiseg"].ToString()),
                                        quantitySpecified = true,
                                        unitOfMeasure = UnitOfMeasureType.OWN,
                                        unitOfMeasureOwn = MennyisegiEgyseg(pc, int.TryParse(lineReader["mee_kod"].ToString(), out int meeKod) ? meeKod : 0),
                                        unitPrice = decimal.Parse(lineReader["netto_egysegar"].ToString()),
                                        unitPriceSpecified = true,
                                        Item = new LineAmountsNormalType
                                        {
                                            lineNetAmount = decimal.Parse(lineReader["netto_arbevetel"].ToString()),
                                            lineVatRate = vatRate,
                                            lineVatAmount = decimal.Parse(lineReader["afa_arbevetel"].ToString()),
                                            lineVatAmountSpecified = true,
                                            lineVatAmountHUF = decimal.Parse(lineReader["afa_arbevetel_huf"].ToString()),
                                            lineVatAmountHUFSpecified = true,
                                            lineGrossAmountNormal = decimal.Parse(lineReader["brutto_arbevetel"].ToString()),
                                            lineGrossAmountNormalSpecified = true
                                        },
                                        intermediatedService = false,
                                        aggregateInvoiceLineData = isDateValid ? new AggregateInvoiceLineDataType
                                        {
                                            lineExchangeRate = decimal.Parse(reader["deviza_arfolyam"].ToString()),
                                            lineDeliveryDate = lineDeliveryDate
                                        } : null, 
                                        depositIndicator = int.Parse(lineReader["tetel_tipus"].ToString()) == (int)TetelTipus.letetiszamla,
                                        ekaerIds = string.IsNullOrEmpty(lineReader["ekaer_szam"].ToString()) ? null : new string[] { lineReader["ekaer_szam"].ToString() },
                                        obligatedForProductFee = false
                                    });
                                }                                
                            }
                            // The lines are attached after the reader finishes, so an invoice with
                            // no line rows gets an empty array rather than null.
                            invoiceExchange.invoiceLines = items.ToArray();
                        }
                        // The summary holds exactly one normal summary, filled from a per-VAT-key
                        // grouping of the same lines plus the header totals.
                        invoiceExchange.invoiceSummary = new SummaryType
                        {
                            Items = new SummaryNormalType[] { new SummaryNormalType() }
                        };
                        var invoiceSummary = invoiceExchange.invoiceSummary.Items[0] as SummaryNormalType;

                        using (var summaryDb = new NpgsqlConnection(pc.GetConnectionString()))
                        {
                            summaryDb.Open();

                            // Körös összeg összesen
                            NpgsqlCommand summaryComm;
                            // TH_Szamla and Ber_Szamla group by tetel_afakulcs and use it as the
                            // percentage, with both special flags 0, so every group becomes a
                            // percentage rate.
                            if (pc.MainProgramName == "TH_Szamla")
                            {
                                summaryComm = new NpgsqlCommand(@"SELECT rm.tetel_afakulcs as afakulcs, rm.tetel_afakulcs as afa_szazalek,
                                          0 as afa_mentes, 0 as forditott_adozas, 
                                         SUM(rm.tetel_osszeg) as netto_arbevetel,
                                         SUM(rm.tetel_afa) as afa_arbevetel   
                                    FROM tetel rm
                                    WHERE rm.fej_kod = :kod
                                    GROUP BY rm.tetel_afakulcs
                                    ORDER BY rm.tetel_afakulcs", summaryDb);
                            }
                            else if (pc.MainProgramName == "Ber_Szamla")
								{
                                summaryComm = new NpgsqlCommand(@"SELECT rm.tetel_afakulcs as afakulcs, rm.tetel_afakulcs as afa_szazalek,
                                          0 as afa_mentes, 0 as forditott_adozas, 
                                         SUM(rm.tetel_osszeg) as netto_arbevetel,
                                         SUM(rm.tetel_afa) as afa_arbevetel   
                                    FROM tetel rm
                                    WHERE rm.tetel_szamla_kod = :kod
                                    GROUP BY rm.tetel_afakulcs
                                    ORDER BY rm.tetel_afakulcs", summaryDb);
								}
							else
							{
                                // Uses the same row filters as the default line query, so the
                                // groups cover exactly the lines written. MAX only picks the
                                // single afa_kulcs value, because rm.afakulcs equals afa_kulcs.kod
                                // within a group. The VAT amount is summed gross minus summed net.
                                summaryComm = new NpgsqlCommand(@"SELECT rm.afakulcs, MAX(afa_kulcs.afakulcs) as afa_szazalek, MAX(afa_kulcs.mentes) as afa_mentes,
                                         MAX(afa_kulcs.forditott_adozas) as forditott_adozas, 
                                         SUM(rm.netto_arbevetel) as netto_arbevetel,
                                         SUM(rm.brutto_arbevetel) - SUM(rm.netto_arbevetel) as afa_arbevetel   
                                    FROM raktar_mozgas rm, bizonylatszoveg bsz, afa_kulcs
                                    WHERE rm.kod = bsz.sor_kod
                                      AND rm.afakulcs = afa_kulcs.kod
                                      AND rm.fej_kod = :kod and fobizonylaton_nem_jelenik_meg = 0
                                    GROUP BY rm.afakulcs
                                    ORDER BY rm.afakulcs", summaryDb);
                            }
                            summaryComm.Parameters.AddWithValue("kod", fejKod2);

                            var summaries = new List<SummaryByVatRateType>();

                            using (NpgsqlDataReader summaryReader = summaryComm.ExecuteReader())
                            {
                                while (summaryReader.Read())
                                {
                                    // Same precedence as for lines: reverse charge first, then
                                    // exemption. Both report zero VAT whatever the summed amount;
                                    // otherwise the group's summed VAT is used.
                                    if ((int)summaryReader["forditott_adozas"] == 1)
                                    {
                                        summaries.Add(new SummaryByVatRateType
                                        {
                                            vatRate = new VatRateType
                                            {
                                                ItemElementName = ItemChoiceType1.vatDomesticReverseCharge,
                                                Item = true
                                            },
                                            vatRateNetAmount = decimal.Parse(summaryReader["netto_arbevetel"].ToString()),
                                            vatRateVatAmount = decimal.Zero
                                        });
                                    }
                                    else if ((int)summaryReader["afa_mentes"] == 1)
                                    {
                                        summaries.Add(new SummaryByVatRateType
                                        {
                                            vatRate = new VatRateType
                                            {
                                                ItemElementName = ItemChoiceType1.vatOutOfScope,
                                                Item = true
                                            },
                                            vatRateNetAmount = decimal.Parse(summaryReader["netto_arbevetel"].ToString()),
                                            vatRateVatAmount = decimal.Zero
                                        });
                                    }
                                    else
                                    {
                                        summaries.Add(new SummaryByVatRateType
                                        {
                                            vatRate = new VatRateType
                                            {
                                                ItemElementName = ItemChoiceType1.vatPercentage,
                                                Item = decimal.Parse(summaryReader["afa_szazalek"].ToString()) / 100
                                            },
                                            vatRateNetAmount = decimal.Parse(summaryReader["netto_arbevetel"].ToString()),
                                            vatRateVatAmount = decimal.Parse(summaryReader["afa_arbevetel"].ToString())
                                        });
                                    }
                                }
                            }
                            // Copies the list into an array with one entry per group, in the
                            // query's VAT key order.
                            invoiceSummary.summaryByVatRate = new SummaryByVatRateType[summaries.Count];
                            for (int i = 0; i < summaries.Count; i++)
                            {
                                invoiceSummary.summaryByVatRate[i] = summaries[i];
                            }

                            // The invoice totals come from the header columns, not from the group
                            // sums. For TH_Szamla and Ber_Szamla the net total is szamla_brutto
                            // minus szamla_afa.
                            invoiceSummary.invoiceNetAmount = decimal.Parse(reader["netto_arbevetel_vegosszeg"].ToString());
                            invoiceSummary.invoiceVatAmount = decimal.Parse(reader["afa_arbevetel_vegosszeg"].ToString());
                            invoiceSummary.invoiceVatAmountHUF = decimal.Parse(reader["afa_arbevetel_vegosszeg_huf"].ToString());
                            summaryDb.Close();
                        }

                        invoice.Item = invoiceExchange;

                        // XML generálás
                        XmlSerializer serializer = new XmlSerializer(typeof(Invoice));
                        // FileMode.Create overwrites an existing file of the same name. The using
                        // block closes the stream before ModifyXMLFile is given the file name, so
                        // it receives the complete serialized output.
                        using (FileStream file = new FileStream(invoiceFileName, FileMode.Create))
                        {
                            serializer.Serialize(file, invoice);
                        }
                        XMLModifier.ModifyXMLFile(invoiceFileName);
                    }
                }
                con.Close();
            }
        }
    }
}
