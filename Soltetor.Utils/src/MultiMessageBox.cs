namespace Soltetor.Utils {

    using System;
    using System.Windows.Forms;

    public static class MultiMessageBox {
        /// <summary>
        /// Hibaüzenet megjelenítése.
        /// </summary>
        /// <param name="text">Üzenet szövege.</param>
        public static void MsgError(string text) {
            // Captions are Hungarian; each dialog blocks until closed and has no owner window.
            MessageBox.Show(text, "Hiba", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void MsgError(string text1, string text2) {
            // The two texts are shown on separate lines.
            MsgError($"{text1}{Environment.NewLine}{text2}");
        }

        public static void MsgError(string text, Exception ex) {
            // Only the exception message is shown, not its type or stack trace.
            MsgError(text, ex.Message);
        }

        /// <summary>
        /// Figyelmeztetés üzenet megjelenítése.
        /// </summary>
        /// <param name="text">Üzenet szövege.</param>
        public static void MsgWarning(string text) {
            MessageBox.Show(text, "Figyelmeztetés", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Információs üzenet megjelenítése.
        /// </summary>
        /// <param name="text">Üzenet szövege.</param>
        public static void MsgInfo(string text) {
            MessageBox.Show(text, "Információ", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Igen/Nem kérdés üzenet megjelenítése.
        /// </summary>
        /// <param name="text">Üzenet szövege.</param>
        /// <returns>A rákattintott gomb eredménye.</returns>
        public static DialogResult MsgYesNo(string text) {
            // Callers should compare the result with DialogResult.Yes; anything else counts as a
            // refusal.
            return MessageBox.Show(text, "Megerősítés", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
    }
}
