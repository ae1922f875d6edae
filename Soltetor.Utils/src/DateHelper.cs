using System;

namespace Soltetor.Utils {
    public static class DateHelper {
        /// <summary>
        /// Visszaadja az aktuális UTC dátumot.
        /// </summary>
        /// <returns>Dátum</returns>
        public static DateTime GetUTCTime() {
            // Round-trips through a string with seconds precision, so milliseconds are dropped;
            // the parsed result has Kind Unspecified, not Utc.
            return DateTime.ParseExact(DateTime.UtcNow.ToString(@"yyyyMMddHHmmss"), "yyyyMMddHHmmss", null);
        }
    }
}
