/*
 * Returns true only when the machine name exactly matches one of two fixed names.
 */
namespace Soltetor.Utils {

    using System;

    public static class MultiEnvironment {
        public static bool IsDeveloperMachine() {
            if (Environment.MachineName == "DEVELOPER-PC" || Environment.MachineName == "MAIN2015") {
                return true;
            } else return false;
        }
    }
}
