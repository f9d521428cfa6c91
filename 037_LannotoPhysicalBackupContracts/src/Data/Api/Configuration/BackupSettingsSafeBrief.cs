/*
 * Backup settings that expose only whether an encryption key exists.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration
{
    public class BackupSettingsSafeBrief : BackupSettingsBaseBrief
    {
        public bool EncryptionKeySet { get; set; }
    }
}
