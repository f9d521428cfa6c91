/*
 * Extension methods for replication data. One turns the enable-replication brief into a
 * target-host summary; the other turns a VM's replication boot status into a UI brief. Both return
 * null for a null input.
 */
using Lannoto.Contracts.Data.ReplicationSummary;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class ReplicationMapper
    {
        /// <summary>
        /// Two fields are renamed on the way: ReplicationTargetDisplayName becomes
        /// ReplicationTargetHostDisplayName, and BackupSettingsReplicationTargetHostId becomes
        /// ReplicationTargetHostId.
        /// </summary>
        public static ReplicationTargetHostSummary ToReplicationTargetHostSummary(this Interface.Dto.EnableReplicationBrief replication)
        {
            if (replication == null)
                return null;

            return new ReplicationTargetHostSummary()
            {
                ReplicationTargetHostName = replication.ReplicationTargetHostName,
                ReplicationTargetHostAddress = replication.ReplicationTargetHostAddress,
                ReplicationTargetHostDisplayName = replication.ReplicationTargetDisplayName,
                ReplicationTargetHostId = replication.BackupSettingsReplicationTargetHostId,
                ReplicationTargetHostOperatingSystemType = replication.ReplicationTargetHostOperatingSystemType,
                ReplicationTargetHostType = replication.ReplicationTargetHostType,
            };
        }


        /// <summary>
        /// Both status enums are sent as ints. The last error goes through ErrorNotificationMapper,
        /// which receives productName and returns the job error brief.
        /// </summary>
        public static Interface.Dto.ReplicationBootStatusBrief ToReplicationBootStatusBrief(this ReplicationBootStatus replication, string productName)
        {
            if (replication == null)
                return null;

            return new Interface.Dto.ReplicationBootStatusBrief()
            {
                VirtualMachineId = replication.VirtualMachineId,
                VirtualMachineSystemId = replication.VirtualMachineSystemId,
                VirtualMachineClusterId = replication.VirtualMachineClusterId,
                BootStatus = (int)replication.BootStatus,
                ReplicationSummaryStatus = (int)replication.ReplicationSummaryStatus,
                LastOperationError = Lannoto.Contracts.Mappers.Errors.ErrorNotificationMapper.ToJobErrorNotificationBrief(replication.LastOperationError, productName)
            };
        }
    }
}
