using MIRIVO.Bg.CommonLib;

namespace MIRIVO.Bg.BackgroundBasic
{
    /// <summary>
    /// What the host hands to each module's Entry: the connection to the front end and the key pair
    /// of its commands.
    /// </summary>
    public class EntryInfo
    {
        public EncryptServiceConnection Connection { get; set; }

        public string PublicKey { get; set; }

        public string PrivateKey { get; set; }
    }
}
