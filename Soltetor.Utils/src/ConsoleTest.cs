namespace Soltetor.Utils {

    using System;
    using System.Diagnostics;
    using System.Windows.Forms;

    public static class ConsoleTest {
        public static bool HasMainWindow() {
            return Process.GetCurrentProcess().MainWindowHandle != IntPtr.Zero;
        }

        /// <summary>
        /// Determines whether this instance is running on mono.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is running on mono; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsRunningOnMono() {
            // A Mono.Runtime type exists only under the Mono runtime, so a non-null lookup detects
            // Mono without referencing it.
            return Type.GetType("Mono.Runtime") != null;
        }
    }
}
