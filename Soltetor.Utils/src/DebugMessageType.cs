/*
 * Categories of log messages; MultiDebug writes the member name in upper case before each message.
 */
namespace Soltetor.Utils {

    public enum DebugMessageType {
        Info,
        Warning,
        Error,
        Debug,
        Exception
    }
}
