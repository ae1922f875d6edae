namespace Soltetor.Utils {

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Ini fájl kezelő osztály.
    /// </summary>
    public class IniFile {
        public string FileName {
            get; private set;
        }

        private List<IniRow> rows = new List<IniRow>();

        public IniFile(string fileName) {
            this.FileName = fileName;

            ReadFile();
        }

        /// <summary>
        /// Fájl beolvasása
        /// </summary>
        /// <exception cref="System.IO.FileNotFoundException">A megadott elérési útvonalon nem található ini fájl.</exception>
        private void ReadFile() {
            // Read as UTF-8; a missing file throws from the constructor.
            string[] inirows = File.ReadAllLines(FileName, Encoding.UTF8);

            char[] separator = new char[] { '=' };
            string section = string.Empty;

            foreach (string inirow in inirows) {
                // Blank lines and lines starting with ; or # are comments. Lines are not trimmed,
                // so indented markers and headers are not recognised.
                if (string.IsNullOrEmpty(inirow)
                 || inirow.StartsWith(";")
                 || inirow.StartsWith("#")) {
                    continue;
                }

                if (inirow.StartsWith("[")
                 && inirow.EndsWith("]")) {
                    // Rows before any section header get an empty section name.
                    section = inirow.Substring(1, inirow.Length - 2);
                    continue;
                } else if (inirow.Contains("=")) {
                    // Splits at the first '=' only, so values may contain '='; "a=b=c" gives key
                    // "a" and value "b=c". Spaces around key and value are kept.
                    string[] keyAndValue = inirow.Split(separator, 2);
                    rows.Add(new IniRow(section, keyAndValue[0], keyAndValue[1]));
                    continue;
                }
            }
        }

        /// <summary>
        /// Ini fájlból adott kóddal beszúrt string érték beolvasása.
        /// </summary>
        /// <param name="section">Szekció neve</param>
        /// <param name="key">Érték kulcsa</param>
        /// <returns>Beolvasott szöveg</returns>
        public string ReadString(string section, string key) {
            return ReadString(section, key, string.Empty);
        }

        /// <summary>
        /// Ini fájlból adott kóddal beszúrt string érték beolvasása.
        /// </summary>
        /// <param name="section">Szekció neve.</param>
        /// <param name="key">Érték kulcsa.</param>
        /// <param name="defaultValue">Alapértelmezett érték a keresési feltételnek megfelelő sor hiánya esetén.</param>
        /// <returns>Beolvasott szöveg.</returns>
        public string ReadString(string section, string key, string defaultValue) {
            // Matching is case-sensitive, and for duplicate keys the first occurrence in the file
            // wins.
            IniRow iniRow = rows.Where(r => r.Section == section && r.Key == key).FirstOrDefault();

            return (iniRow != null) ? iniRow.Value : defaultValue;
        }
    }
}
