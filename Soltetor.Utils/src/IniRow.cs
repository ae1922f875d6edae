/*
 * Holds one key=value line from an ini file. Section is the empty string for keys that appear
 * before any [section] header.
 */
namespace Soltetor.Utils {

    public class IniRow {
        public string Section {
            get; private set;
        }

        public string Key {
            get; private set;
        }

        public string Value {
            get; private set;
        }

        public IniRow(string section, string key, string value) {
            this.Section = section;
            this.Key = key;
            this.Value = value;
        }
    }
}
