/*
 * Result of testing connectivity to a backup location for an entity.
 */
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class TestAzureConnectionResult
    {
        public string EntityId { get; set; }
        public string BackupLocationId { get; set; }
        public TestBackupLocationConnectivityResult Result { get; set; }
    }
}
