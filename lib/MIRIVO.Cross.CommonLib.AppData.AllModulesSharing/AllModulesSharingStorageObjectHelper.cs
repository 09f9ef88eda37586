/*
 * Keeps the shared flags as one JSON string under a single key in local settings, so each change
 * is a whole read, modify and write, as EstablishedAppDataHelper does.
 */
using Newtonsoft.Json;
using Windows.Storage;

namespace MIRIVO.Cross.CommonLib.AppData.AllModulesSharing
{
    /// <summary>
    /// Keeps the shared structure as one JSON string in the package's local settings.
    /// </summary>
    public static class AllModulesSharingStorageObjectHelper
    {
        private const string _storageKey = "AllModulesSharing";

        public static AllModulesSharingDataStructure GetStorageInfo()
        {
            if (ApplicationData.Current.LocalSettings.Values.TryGetValue(_storageKey, out object json))
            {
                return JsonConvert.DeserializeObject<AllModulesSharingDataStructure>((string)json);
            }

            // Nothing stored yet gives defaults, so IsFullTrustDead reads false.
            return new AllModulesSharingDataStructure();
        }

        public static void SetStorageInfo(AllModulesSharingDataStructure info)
        {
            ApplicationData.Current.LocalSettings.Values[_storageKey] = JsonConvert.SerializeObject(info);
        }
    }
}
