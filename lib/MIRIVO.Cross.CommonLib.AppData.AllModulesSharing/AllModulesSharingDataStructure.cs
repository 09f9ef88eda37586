namespace MIRIVO.Cross.CommonLib.AppData.AllModulesSharing
{
    /// <summary>
    /// Flags shared by all modules and the front end.
    /// </summary>
    public class AllModulesSharingDataStructure
    {
        public bool IsFullTrustDead { get; set; }
    }
}
