using it.dratefen.logger;

namespace it.dratefen.utility
{
    /// <summary>
    /// Log lines tagged with the part that writes them, e.g. "[OVPN] DISCONNECTED".
    /// </summary>
    public class HelperLog
    {
        public static void AppendInfoLog(string tag, string text)
        {
            Logger.Add(LogLevel.INFO, string.Format("[{0}] {1}", tag, text));
        }

        public static void AppendErrorLog(string tag, string text)
        {
            Logger.Add(LogLevel.ERROR, string.Format("[{0}] {1}", tag, text));
        }

        public static void AppendDebugLog(string tag, string text)
        {
            Logger.Add(LogLevel.DEBUG, string.Format("[{0}] {1}", tag, text));
        }
    }
}
