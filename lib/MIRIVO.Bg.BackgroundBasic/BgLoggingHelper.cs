using MIRIVO.Cross.Logging;

namespace MIRIVO.Bg.BackgroundBasic
{
    /// <summary>
    /// The background process's log: its lines go to the shared log, tagged as the background's.
    /// </summary>
    public static class BgLoggingHelper
    {
        public static void Log(string message, LoggingLevel level)
        {
            LoggingHelper.Log($"[Background] {message}", level);
        }
    }
}
