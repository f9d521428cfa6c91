/*
 * Disk report pairing an account id with free and total drive space.
 */
namespace WelleRix.Sdk.Contracts.Data.Baas
{
    public class AccountDiskReport
    {
        public string AccountId { get; set; }
        public long FreeDriveSpace { get; set; }
        public long TotalDriveSpace { get; set; }
    }
}
