/*
 * Declares a WCF service contract for asking which virtual machines stored in a backup location
 * can be restored. Each operation takes a session token and returns a SubAgentServiceReturn,
 * handing the restore details back through an out list.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.SubAgent.Interface {
    [ServiceContract]
    public interface ISubAgentRestoreOperations {
        #region Inspection requests

        /// <summary>
        /// Unlike the query for all machines below, the caller supplies the host-to-VM map and the
        /// cluster VM identifiers to look up.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetSpecificVirtualMachinesAvailableForRestore(
            string sessionToken, BackupLocation backupLocation, bool isPrimary,
            Dictionary<Host, VirtualMachine> backupFolderPaths,
            List<ClusterVmIdentifier> configuredHostVms,
            out List<VirtualMachineRestoreDetails> vmRestoreDetails);

        [OperationContract]
        SubAgentServiceReturn GetAllVirtualMachinesAvailableForRestore(string sessionToken, BackupLocation backupLocation,
            bool isPrimary, bool isConfigured, out List<VirtualMachineRestoreDetails> vmRestoreDetails);

        #endregion Inspection requests
    }
}
