/*
 * Builds the folder paths the library writes to: a base folder, a monthly XmlWork folder under it,
 * and the executable's own folder. MultiDebug also builds its log folder under the base folder.
 */
namespace Soltetor.Utils {

    using System.IO;
    using System.Windows.Forms;

    public static class Directories {
        public static string GlobalDirectory {
            get {
                string result;

                // Under Mono the base is the current working directory, so the output location
                // depends on where the program was started.
                if (ConsoleTest.IsRunningOnMono()) {
                    result = ".";
                } else {
                    result = Application.LocalUserAppDataPath;
                }

                return result;
            }
        }

        public static string XMLDirectory {
            // This is recomputed from the local clock on every read, so the folder name changes as
            // soon as the month does.
            get { return $@"{GlobalDirectory}/XmlWork/{System.DateTime.Now.ToString(@"yyyyMM")}"; }
        }

        public static string ExecutableDirectory {
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        public static void CreateXMLDirectory() {
            if (!Directory.Exists(XMLDirectory)) {
                Directory.CreateDirectory(XMLDirectory);
            }
        }
    }
}
