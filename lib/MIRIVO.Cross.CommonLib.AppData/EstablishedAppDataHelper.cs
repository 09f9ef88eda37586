using MIRIVO.Cross.CommonLib.AppData.AllModulesSharing;
using Windows.Storage;

namespace MIRIVO.Cross.CommonLib.AppData
{
    public static class EstablishedAppDataHelper
    {
        /// <summary>
        /// Tells the front end that the background is up: the shared flags say the full-trust side
        /// is alive, and listeners on data changes are signalled.
        /// </summary>
        public static void EstablishAppData()
        {
            AllModulesSharingDataStructure flags = AllModulesSharingStorageObjectHelper.GetStorageInfo();
            flags.IsFullTrustDead = false;
            AllModulesSharingStorageObjectHelper.SetStorageInfo(flags);

            ApplicationData.Current.SignalDataChanged();
        }
    }
}
