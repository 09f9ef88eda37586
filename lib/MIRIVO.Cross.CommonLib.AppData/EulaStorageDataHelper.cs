using Windows.Storage;

namespace MIRIVO.Cross.CommonLib.AppData
{
    /// <summary>
    /// Whether the user has accepted the licence agreement. The front end stores it when the user
    /// accepts; the background only reads it.
    /// </summary>
    public static class EulaStorageDataHelper
    {
        private const string _eulaApplyKey = "Eula.EulaApply";

        public static bool EulaApply
        {
            get { return ApplicationData.Current.LocalSettings.Values.TryGetValue(_eulaApplyKey, out object value) && value is true; }
        }
    }
}
