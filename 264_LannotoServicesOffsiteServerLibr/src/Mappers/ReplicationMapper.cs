/*
 * Maps replication version lists and per-VM replication summaries into the brief DTOs the service
 * returns. The array overload of MapToBrief converts each version with the single-item overload
 * and orders the results newest first. The summary mapper copies the summary fields, routes a
 * single error through the aliased error mapper, and fills the target host name and type from the
 * supplied host.
 */
using System.Linq;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using ReplicationSummaryMapper = Lannoto.Services.OffsiteServer.Library.Helpers.ErrorNotificationMapper;

namespace Lannoto.Services.OffsiteServer.Library.Mappers
{
    public static class ReplicationMapper
    {
        /// <summary>
        /// Sorts descending on the raw Version timestamp, so with versions at 10:00 and 12:00 the
        /// 12:00 entry comes first.
        /// </summary>
        public static ReplicationVersionsBrief MapToBrief(this ReplicationAvailableVersion[] availableVersions)
        {
            return new ReplicationVersionsBrief()
            {
                Versions = availableVersions.Select(x => x.MapToBrief()).OrderByDescending(x => x.Version).ToList()
            };
        }

        /// <summary>
        /// Id and Label hold the same string: the timestamp converted to local time and formatted
        /// by Utilities.FormatDateTime. ApplicationConsistent is the negation of IsCrashConsistent,
        /// and Version keeps the unconverted timestamp used for sorting.
        /// </summary>
        public static ReplicationVersionDetailsBrief MapToBrief(this ReplicationAvailableVersion availableVersion)
        { 
            return new ReplicationVersionDetailsBrief
            {
                Id = Helpers.Utilities.FormatDateTime(availableVersion.VersionTimestamp.ToLocalTime(), string.Empty),
                ApplicationConsistent = !availableVersion.IsCrashConsistent,
                Version = availableVersion.VersionTimestamp,
                Label = Helpers.Utilities.FormatDateTime(availableVersion.VersionTimestamp.ToLocalTime(), string.Empty),
            };
        }

        /// <summary>
        /// replicationHosts is a single host, the replication target. Its HostLabel becomes the
        /// target name, and when it is null the name is empty and the type is HostType.Unknown. A
        /// null summary returns null.
        /// </summary>
        public static VirtualMachineReplicationSummaryBrief ToVirtualMachineReplicationSummaryBrief(this VirtualMachineReplicationSummary summary, ILogProvider logProvider, ReplicationHost replicationHosts)
        {
            if (summary == null)
            {
                return null;
            }

            // LastOperationError is wrapped in a one-item list for the error mapper, with null as
            // its second argument. A null error stays null.
            return new VirtualMachineReplicationSummaryBrief()
            {
                Id = summary.Id,
                BootStatus = summary.BootStatus,
                BootedVmId = summary.BootedVmId,
                ClusterId = summary.ClusterId,
                HostId = summary.HostId,
                HostLabel = summary.HostLabel,
                HostName = summary.HostName,
                HostType = summary.HostType,
                HostOperatingSystemType = summary.HostOperatingSystemType,
                InfrastructureFk = summary.InfrastructureFk,
                LastReplicationJobId = summary.LastReplicationJobId,
                LastReplicationResult = summary.LastReplicationResult,
                LastReplicationTime = summary.LastReplicationTime,
                LastSuccessfulReplicationTime = summary.LastSuccessfulReplicationTime,
                ReplicationAosAccountId = summary.ReplicationAosAccountId,
                ReplicationAosUsername = summary.ReplicationAosUsername,
                ReplicationTargetHostId = summary.ReplicationTargetHostId,
                VirtualMachineId = summary.VirtualMachineId,
                VirtualMachineName = summary.VirtualMachineName,
                VirtualMachineSystemId = summary.VirtualMachineSystemId,
                LastOperationError = summary.LastOperationError == null ? null : ReplicationSummaryMapper.Map(new System.Collections.Generic.List<Contracts.Data.Messages.ErrorMessage>() { summary.LastOperationError }, null),
                ReplicationTargetHostName = replicationHosts != null ? replicationHosts.HostLabel : string.Empty,
                ReplicationTargetHostType = replicationHosts != null ? replicationHosts.HostType : Lannoto.Vmb.SharedContracts.Data.Config.HostType.Unknown,
            };
        }
    }
}
