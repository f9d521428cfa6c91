/*
 * Defines one WCF call that runs retention for a list of RetentionParameters and returns
 * RetentionResults plus a long per HostVmBackupLocationIdentifier for space freed; those
 * Dictionary keys compare by that type's Equals and GetHashCode.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.SubAgent.Interface {
    [ServiceContract]
    public interface ISubAgentMaintenance {
        [OperationContract]
        SubAgentServiceReturn PerformRetention(string sessionToken,
            List<RetentionParameters> retentionParameters,
            out List<RetentionResults> retentionResults,
            out Dictionary<HostVmBackupLocationIdentifier, long> spacesFreed
            );
    }
}
