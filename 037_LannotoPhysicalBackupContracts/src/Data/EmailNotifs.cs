/*
 * Chooses which backup, restore and offsite outcomes send e-mail, and holds the mailbox used to
 * send it; all six flags start true.
 */
using Lannoto.WindowsAgent.Contracts.Interfaces;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class EmailNotifs
    {
        public EmailNotifs()
        {
            SendBackupSuccess = true;
            SendBackupFailed = true;
            SendRestoreSuccess = true;
            SendRestoreFailed = true;
            SendOffsiteSuccess = true;
            SendOffsiteFailed = true;
            // A default MailboxSettings has an empty server and empty addresses, so its IsValid
            // returns false until they are filled in.
            MailboxSettings = new MailboxSettings();
        }
        public bool SendBackupSuccess;
        public bool SendBackupFailed;
        public bool SendRestoreSuccess;
        public bool SendRestoreFailed;

        public bool SendOffsiteSuccess;
        public bool SendOffsiteFailed;

        public MailboxSettings MailboxSettings;
    }
}
