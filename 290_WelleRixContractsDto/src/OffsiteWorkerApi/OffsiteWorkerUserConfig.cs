/*
 * Holds an offsite worker's per-user settings: customer and provider ids, a quota in MB, and four
 * strings ending in Encrypted, stored exactly as given.
 */
namespace WelleRix.Contracts.Dto.OffsiteWorkerApi
{
    /// <summary>
    /// Without DataContract, DataContractSerializer includes every public read/write property of
    /// this class.
    /// </summary>
    public class OffsiteWorkerUserConfig
    {
        #region Properties

        public string CustomerId { get; set; }
        public string CloudBackupProviderId { get; set; }
        public int QuotaMb { get; set; }
        public string LocationPathEncrypted { get; set; }
        public string DomainEncrypted { get; set; }
        public string UserNameEncrypted { get; set; }
        public string PasswordEncrypted { get; set; }

        #endregion
    }
}
