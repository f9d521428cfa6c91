/*
 * Declares writing to the Windows event log. There are overloads for operation and restore
 * notifications and variants for backup, replication and WAN backup results. A raw entry takes
 * source, message, EventLogEntryType and event id, and one method covers immutable backup location
 * creation. Each returns a bool.
 */
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Diagnostics;

namespace Lannoto.Contracts.Interfaces.Notifications
{
    public interface IEventLogProvider
    {
        bool WriteToEventLog(OperationNotification Result);
        bool WriteToEventLog_Backup(OperationNotification Result);
        bool WriteToEventLog_Replication(OperationNotification Result);
        bool WriteToEventLog_WanBackup(OperationNotification Result);
        bool WriteToEventLog(RestoreNotification Result);
        bool WriteToEventLog(string Source, string Message, EventLogEntryType Type, int EventID);
        bool WriteToEventLog_ImmutableBackupLocationCreated(BackupLocation backupLocation);
    }
}
