/*
 * Extension methods that convert between the Windows agent contract types and the common backup
 * types. They map a BaseResult onto the agent's result type and copy a physical machine file entry
 * into a new common entry. They also project custom file entries into BackupHistory records tagged
 * as physical, and format an entry as multi-line text for logging.
 */
using System;
using System.Linq;
using System.Text;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Wra = Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using CommonBackup = Lannoto.Common.Backup;

namespace Lannoto.Providers.Controllers.Common.Mappers
{
    public static class CustomFileEntryMapper
    {
        public static Wra.ResultType ToResultType(this BaseResult baseResult)
        {
            switch (baseResult)
            {
                case BaseResult.RanWithExceptionWarnings:
                    return Wra.ResultType.Warning;
                case BaseResult.Failed:
                    return Wra.ResultType.Error;
                case BaseResult.Aborted:
                    return Wra.ResultType.Canceled;
                case BaseResult.Success:
                // CompletedWithErrors is reported as Success, not Warning; only
                // RanWithExceptionWarnings becomes a warning.
                case BaseResult.CompletedWithErrors:
                    return Wra.ResultType.Success;
                default:
                    // Any other BaseResult value throws, with the value's name as the message.
                    throw new NotSupportedException(string.Format("{0}", baseResult));
            }
        }

        public static CommonBackup.PhysicalMachineFileEntry ToPhysicalMachineFileEntry(this Wra.BackupResultEntry resultEntry)
        {
            // Each field is read through an explicit conversion of resultEntry to the common entry
            // type and copied into a fresh instance. The returned object is therefore separate
            // from the input.
            return new CommonBackup.PhysicalMachineFileEntry()
            {
                VersionTimestamp = ((CommonBackup.PhysicalMachineFileEntry)resultEntry).VersionTimestamp,
                ECHash = ((CommonBackup.PhysicalMachineFileEntry)resultEntry).ECHash,
                MachineName = ((CommonBackup.PhysicalMachineFileEntry)resultEntry).MachineName,
                MachineRequiresUefi = ((CommonBackup.PhysicalMachineFileEntry)resultEntry).MachineRequiresUefi
            };
        }

        public static BackupHistory ToBackupHistory(this CommonBackup.ICustomFileEntry physicalMachineFileEntry)
        {
            // Only the timestamp and hash carry over, and the history type is set to Physical for
            // any ICustomFileEntry implementation.
            return new BackupHistory()
            {
                VersionTimestamp = physicalMachineFileEntry.VersionTimestamp,
                ECHash = physicalMachineFileEntry.ECHash,
                CdpBackupHistoryType = CdpBackupHistoryType.Physical
            };
        }

        public static System.Collections.Generic.IEnumerable<BackupHistory> ToBackupHistoryList(this System.Collections.Generic.IEnumerable<CommonBackup.ICustomFileEntry> physicalMachineFileEntry)
        {
            // Select is deferred, so entries are mapped when the result is enumerated and mapped
            // again on each new enumeration.
            return physicalMachineFileEntry.Select(x => x.ToBackupHistory());
        }

        public static string ToLog(this CommonBackup.PhysicalMachineFileEntry physicalMachineFileEntry)
        {
            var ret = new StringBuilder();
            // The leading blank line makes the fields start on their own line after any text that
            // precedes this output in a log message.
            ret.AppendLine();
            ret.AppendLine("MachineName - " + physicalMachineFileEntry.MachineName);
            ret.AppendLine($"MachineRequiresUefi - {physicalMachineFileEntry.MachineRequiresUefi}");
            ret.AppendLine($"VersionTimestamp - {physicalMachineFileEntry.VersionTimestamp}");
            ret.AppendLine("ECHash - " + physicalMachineFileEntry.ECHash);
            return ret.ToString();
        }
    }
}
