// Stands in for the product's CommonHelper feature module, which is not part of this code: it
// starts, keeps what the host hands it, and logs each event it receives.
using System;
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Cross.Logging;

namespace MIRIVO.Bg.CommonHelper
{
    public class Entry : IBackgroundProject
    {
        private readonly EntryInfo _info;
        private Action _appShutdownAction;

        public Entry(EntryInfo info)
        {
            _info = info;
        }

        public void AssignAppShutdownAction(Action shutdownAction)
        {
            _appShutdownAction = shutdownAction;
        }

        public bool Initial()
        {
            return true;
        }

        public void UserLock() => Log(nameof(UserLock));

        public void UserUnlock() => Log(nameof(UserUnlock));

        public void UserLogon() => Log(nameof(UserLogon));

        public void UserLogout() => Log(nameof(UserLogout));

        public void PowerResume() => Log(nameof(PowerResume));

        public void PowerStatusChanged() => Log(nameof(PowerStatusChanged));

        public void PowerSuspend() => Log(nameof(PowerSuspend));

        public void NetworkChanged() => Log(nameof(NetworkChanged));

        public void Terminated() => Log(nameof(Terminated));

        public void ModernStandbyResume() => Log(nameof(ModernStandbyResume));

        public void ModernStandbySuspend() => Log(nameof(ModernStandbySuspend));

        private static void Log(string eventName)
        {
            BgLoggingHelper.Log($"CommonHelper {eventName}", LoggingLevel.Info);
        }
    }
}
