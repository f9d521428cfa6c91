using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Data.Replication;

namespace Lannoto.Providers.Replication.Contracts
{
    /// <summary>
    /// Each check returns nothing, so a check that fails has to report it by throwing rather than
    /// by a result value. The optional replicationHost lets one check run with or without a
    /// configured target host.
    /// </summary>
    public interface IReplicationAllowedOperationsProvider
    {
        /// <summary>
        /// Performs the checks for whether or not it is ok to start a replication session for the given parameters
        /// </summary>
        /// <param name="sessionDetails"></param>
        /// <param name="backupLocationDetails"></param>
        /// <param name="logger"></param>
        /// <param name="replicationHost"></param>
        void PerformStartSessionChecks(StartReplicationSessionDetails sessionDetails, BackupLocation backupLocationDetails, ILogProvider logger, ReplicationHostDetails replicationHost = null);

        /// <summary>
        /// Performs all relevant pre add version checks
        /// </summary>
        /// <param name="fileDescriptors"></param>
        /// <param name="backupLocationDetails"></param>
        /// <param name="vmConfigurationVersion"></param>
        /// <param name="maxVmConfigurationVersion"></param>
        /// <param name="milestone"></param>
        /// <param name="logger"></param>
        /// <param name="hostOperatingSystemType"></param>
        /// <param name="replicationHost"></param>
        void PerformPreAddVersionChecks(ReplicationFileDescriptor[] fileDescriptors, BackupLocation backupLocationDetails,
            Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOperatingSystemType, string vmConfigurationVersion, decimal maxVmConfigurationVersion,
            bool milestone, ILogProvider logger, ReplicationHostDetails replicationHost = null);

        /// <summary>
        /// Perform pre attach check
        /// </summary>
        /// <param name="attachVMOSType"></param>
        /// <param name="logger"></param>
        /// <param name="replicationHost"></param>
        void PerformPreAttachChecks(Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType attachVMOSType, ILogProvider logger, ReplicationHostDetails replicationHost = null);

        /// <summary>
        /// Performs the attach checks for configuration version
        /// </summary>
        /// <param name="vmConfigurationVersion"></param>
        /// <param name="maxVmConfigVersion"></param>
        /// <param name="logger"></param>
        /// <param name="replicationHost"></param>
        void PerformAttachConfigurationVersionChecks(string vmConfigurationVersion, decimal maxVmConfigVersion, ILogProvider logger,  ReplicationHostDetails replicationHost = null);
    }
}
