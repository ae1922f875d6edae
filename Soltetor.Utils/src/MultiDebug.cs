/*
 * Sends timestamped log lines through System.Diagnostics.Debug to a file in a monthly Debug folder
 * under Directories.GlobalDirectory. Init must run first to attach the file listener. Every Write
 * helper adds an upper-case category and then goes through WriteLine.
 */
namespace Soltetor.Utils {

    using System;
    using System.Diagnostics;
    using System.IO;

    public static class MultiDebug {
        public static string DebugFilePath {
            get { return $"{Directories.GlobalDirectory}/Debug/{DateTime.Now.ToString(@"yyyyMM")}"; }
        }

        public static void Init(string database) {
            if (!Directory.Exists(DebugFilePath)) {
                Directory.CreateDirectory(DebugFilePath);
            }

            // The day in the file name is fixed when Init runs. Later writes go to this file even
            // after midnight.
            string filePath = $@"{DebugFilePath}/debug_{database}_{DateTime.Now.ToString("yyyyMMdd")}.log";

            // Each call adds another listener, so calling Init twice sends every line to both
            // files.
            Debug.Listeners.Add(new TextWriterTraceListener(filePath));
            Debug.AutoFlush = true;
            Debug.Close();
        }

        public static void WriteLine(string message) {
            // The written line is the local time, a semicolon and the message. Debug calls are
            // left out when this library is built without the DEBUG symbol.
            Debug.WriteLine($"{DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss")};{message}");
            Debug.Close();
        }

        public static void WriteLine(string message, DebugMessageType messageType) {
            WriteLine($"{messageType.ToString().ToUpper()};{message}");
        }

        public static void WriteInfo(string message) {
            WriteLine(message, DebugMessageType.Info);
        }

        public static void WriteWarning(string message) {
            WriteLine(message, DebugMessageType.Warning);
        }

        public static void WriteError(string message) {
            WriteLine(message, DebugMessageType.Error);
        }

        public static void WriteDebug(string message) {
            WriteLine(message, DebugMessageType.Debug);
        }

        public static void WriteException(Exception ex) {
            WriteLine($"{ex.GetType().Name}: {ex.Message}", DebugMessageType.Exception);
        }
    }
}
