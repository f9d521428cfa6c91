/*
 * Pairs a backup policy with its count of endpoints.
 */
namespace WelleRix.Contracts.Dto.EndpointSdk
{
    public class BackupPolicyEndpointGroup
    {
        public SafeBackupPolicy Policy { get; set; }

        public int NumberOfEndpoints { get; set; }
    }
}
