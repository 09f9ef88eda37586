namespace MIRIVO.Bg.BackgroundBasic
{
    /// <summary>
    /// The system events that the host forwards to every loaded module.
    /// </summary>
    public enum EventEnum
    {
        BOUserLock,
        BOUserUnlock,
        BOUserLogon,
        BOUserLogout,
        BOPowerResume,
        BOPowerStatusChanged,
        BOPowerSuspend,
        BONetworkChanged,
        BOProcessTerminated,
        BOModernStandbyResume,
        BOModernStandbySuspend
    }
}
