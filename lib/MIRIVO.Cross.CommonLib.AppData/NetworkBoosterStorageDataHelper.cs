/*
 * Reads and writes the network booster's driver version and admin flag directly in local settings,
 * with a default whenever the key is missing.
 */
using Windows.Storage;

namespace MIRIVO.Cross.CommonLib.AppData
{
    /// <summary>
    /// The network booster's values in the package's local settings, which the front end reads too.
    /// </summary>
    public static class NetworkBoosterStorageDataHelper
    {
        private const string _driverVerKey = "NetworkBooster.DriverVer";
        private const string _adminUserKey = "NetworkBooster.AdminUser";

        public static string DriverVer
        {
            // An absent key gives an empty string; a stored value that is not a string gives null
            // through the as cast.
            get { return ApplicationData.Current.LocalSettings.Values.TryGetValue(_driverVerKey, out object value) ? value as string : string.Empty; }
            set { ApplicationData.Current.LocalSettings.Values[_driverVerKey] = value; }
        }

        public static bool AdminUser
        {
            // Only a stored boolean true reads true.
            get { return ApplicationData.Current.LocalSettings.Values.TryGetValue(_adminUserKey, out object value) && value is true; }
            set { ApplicationData.Current.LocalSettings.Values[_adminUserKey] = value; }
        }
    }
}
