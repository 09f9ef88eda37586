// Stand-in for the analytics service, which can't be had here: it only logs when a session
// starts, with its process type, and when it ends.
using MIRIVO.Cross.Logging;

namespace MIRIVO.Cross.CommonLib.HPA
{
    public static class HpaHelper
    {
        public enum ProcessType
        {
            HasDalteRexBg
        }

        private static ProcessType? _session;

        public static void InitAnalyticsSession(ProcessType processType)
        {
            _session = processType;
            LoggingHelper.Log($"Analytics session start: {processType}", LoggingLevel.Info);
        }

        /// <summary>
        /// Does nothing while no session is open.
        /// </summary>
        public static void EndAnalyticsSession()
        {
            if (_session == null)
            {
                return;
            }

            LoggingHelper.Log($"Analytics session end: {_session}", LoggingLevel.Info);
            _session = null;
        }
    }
}
