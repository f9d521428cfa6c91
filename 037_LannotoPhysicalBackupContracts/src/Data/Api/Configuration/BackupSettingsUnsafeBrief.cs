/*
 * Backup settings that carry the encryption key itself as text.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration
{
    public class BackupSettingsUnsafeBrief : BackupSettingsBaseBrief
    {
        public string EncryptionKey { get; set; }
    }
}
