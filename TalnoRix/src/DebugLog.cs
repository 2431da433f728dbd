using log4net;

namespace TalnoRix
{
    /// <summary>
    /// Writes to the log that Program.Main sets up through MyLog4Net.
    /// </summary>
    class DebugLog
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DebugLog));

        public static void WriteDebugLog(string message)
        {
            log.Debug(message);
        }

        public static void WriteExceptionLog(string message)
        {
            log.Error(message);
        }
    }
}
