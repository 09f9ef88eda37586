namespace MIRIVO.Cross.CommonLib.Device
{
    /// <summary>
    /// The features a device can have, as named in the device table.
    /// </summary>
    public enum FeatureName
    {
        Bios,
        NetworkBoost,
        PwrAc,
        PwrAcDc,
        Background,
        CommonHelper,
        Magnifier,
        SmartCamera,
        Edna,
        UpdaterSoft
    }
}
