/*
 * Rewrites an XML file in place so that the timestamp and modificationTimestamp values end in
 * milliseconds and a UTC marker. For example, 12:30:00</timestamp> becomes
 * 12:30:00.000Z</timestamp>.
 */
namespace Soltetor.Utils {

    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// XML dátum korrekciója.
    /// </summary>
    public static class XMLModifier {

        public static void ModifyXMLFile(string xmlFileName) {

            string[] lines = File.ReadAllLines(xmlFileName);
            // The edit does not check the current value, so running the method twice appends the
            // suffix twice.
            File.WriteAllLines(xmlFileName, lines.Select(line => line.Replace("</timestamp>", @".000Z</timestamp>")));

            string[] lines2 = File.ReadAllLines(xmlFileName);
            File.WriteAllLines(xmlFileName, lines2.Select(line => line.Replace("</modificationTimestamp>", @".000Z</modificationTimestamp>")));
        }
    }
}
