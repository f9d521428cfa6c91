/*
 * Declares the WCF contract for snapshot-mode work on the sub agent, including VSS. Callers can
 * fetch VSS file lists for virtual machines, start a group operation from a JobGroup, and query
 * its status and details by job group id. Every call carries a session token and returns a
 * SubAgentServiceReturn.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Vss;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.SubAgent.Interface {
    /// <summary>
    /// Handles all methods related directly to Snapshot Mode, including VSS.
    /// </summary>
    [ServiceContract]
    public interface ISubAgentSnapshotOperations {
        [OperationContract]
        SubAgentServiceReturn VssGetFileLists(string sessionToken, List<VirtualMachine> virtualMachines,
            out List<VmVssDescriptor> fileListsOut);

        [OperationContract]
        SubAgentServiceReturn StartVssGroupOperation(string sessionToken, JobGroup jobGroup);

        /// <summary>
        /// vssRetryAbortMode is passed in, while vssRetryMode comes back as an out value alongside
        /// the controller status.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetVssGroupOperationStatus(string sessionToken, string jobGroupId,
            bool vssRetryAbortMode, out OperationControllerStatus status, out bool vssRetryMode);

        [OperationContract]
        SubAgentServiceReturn GetVssGroupOperationDetails(string sessionToken, string jobGroupId,
            out JobGroup updatedJobGroup, out OperationControllerStatus status, out List<ErrorMessage> errors);
    }
}
