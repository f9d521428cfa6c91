/*
 * Extension methods that turn replication data into DTOs: an EnableReplicationBrief becomes a
 * ReplicationTargetHostSummary, and a ReplicationBootStatus becomes a ReplicationBootStatusBrief.
 * Both return null for a null source.
 */
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    using Lannoto.Contracts.Mappers.Errors;
    
    public static class ReplicationMapper
    {
        /// <summary>
        /// Most properties carry over by name, but two are renamed: ReplicationTargetDisplayName
        /// becomes ReplicationTargetHostDisplayName, and BackupSettingsReplicationTargetHostId
        /// becomes ReplicationTargetHostId.
        /// </summary>
        public static ReplicationTargetHostSummary ToReplicationTargetHostSummary(this EnableReplicationBrief replication)
        {
            if (replication == null)
            {
                return null;
            }

            return new ReplicationTargetHostSummary
            {
                ReplicationTargetHostName = replication.ReplicationTargetHostName,
                ReplicationTargetHostAddress = replication.ReplicationTargetHostAddress,
                ReplicationTargetHostDisplayName = replication.ReplicationTargetDisplayName,
                ReplicationTargetHostId = replication.BackupSettingsReplicationTargetHostId,
                ReplicationTargetHostOperatingSystemType = replication.ReplicationTargetHostOperatingSystemType,
                ReplicationTargetHostType = replication.ReplicationTargetHostType
            };
        }

        /// <summary>
        /// BootStatus and ReplicationSummaryStatus are sent as their underlying integer values.
        /// productName is used only to convert LastOperationError, which is passed to
        /// ToJobErrorNotificationBrief from the errors mappers.
        /// </summary>
        public static ReplicationBootStatusBrief ToReplicationBootStatusBrief(this ReplicationBootStatus replication, string productName)
        {
            if (replication == null)
            {
                return null;
            }

            return new ReplicationBootStatusBrief
            {
                VirtualMachineId = replication.VirtualMachineId,
                VirtualMachineSystemId = replication.VirtualMachineSystemId,
                VirtualMachineClusterId = replication.VirtualMachineClusterId,
                BootStatus = (int)replication.BootStatus,
                ReplicationSummaryStatus = (int)replication.ReplicationSummaryStatus,
                LastOperationError = replication.LastOperationError.ToJobErrorNotificationBrief(productName)
            };
        }
    }
}
