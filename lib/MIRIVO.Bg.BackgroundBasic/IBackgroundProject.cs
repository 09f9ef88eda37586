using System;

namespace MIRIVO.Bg.BackgroundBasic
{
    /// <summary>
    /// A feature module's entry, created by the host from "&lt;module&gt;.Entry" with an EntryInfo.
    /// </summary>
    public interface IBackgroundProject
    {
        /// <summary>
        /// Hands the module the host's exit jobs, so that the module can end the process.
        /// </summary>
        void AssignAppShutdownAction(Action shutdownAction);

        /// <summary>
        /// Returns true when the module is ready; only then does the host keep it and send it events.
        /// </summary>
        bool Initial();

        void UserLock();

        void UserUnlock();

        void UserLogon();

        void UserLogout();

        void PowerResume();

        void PowerStatusChanged();

        void PowerSuspend();

        void NetworkChanged();

        void Terminated();

        void ModernStandbyResume();

        void ModernStandbySuspend();
    }
}
