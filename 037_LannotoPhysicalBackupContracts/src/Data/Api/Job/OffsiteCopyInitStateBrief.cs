/*
 * Starting state for an offsite copy: the backup settings, plus whether the primary backup is
 * available.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Job
{
    public class OffsiteCopyInitStateBrief
    {
        public BackupSettingsSafeBrief backupSettings { get; set; }
        public bool IsPrimaryBackupAvailable { get; set; }
    }
}
