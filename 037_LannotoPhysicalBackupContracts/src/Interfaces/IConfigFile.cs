/*
 * Reads and writes the configuration sections: license, email notifications, mailbox, backup,
 * scheduler, protected disks, system and CMC settings, plus an integer settings version. Eight
 * getters cover the sections and a ninth returns the version; seven update methods write sections
 * back. Mailbox settings and the version can only be read through this interface.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;



namespace Lannoto.PhysicalBackup.Contracts.Interfaces
{
    public interface IConfigFile
    {
        int GetSettingsVersion();
        LicenseInformation GetLicenseInformation();
        EmailNotifs GetNotifSettings();
        MailboxSettings GetMailboxSettings();
        BackupSettings GetBackupSettings();
        SchedulerSettings GetSchedulerSettings();
        ProtectedDisks GetProtectedDisks();
        SystemSettings GetSystemSettings();
        CmcSettings GetCmcSettings();
        void UpdateLicenseInformation(LicenseInformation licenseInformation);
        void UpdateProtectedDisks(ProtectedDisks protectedDisks);
        void UpdateNotifSettings(EmailNotifs notifSettings);
        void UpdateSchedulerSettings(SchedulerSettings schedulerSettings);
        void UpdateBackupSettings(BackupSettings backupSettings);
        void UpdateSystemSettings(SystemSettings systemSettings);
        void UpdateCmcSettings(CmcSettings systemSettings);
    }
}
