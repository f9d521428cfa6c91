/*
 * Declares the data verification contract. It reads per-location verification status, reports
 * whether corruption was detected, and dismisses one affected virtual machine, which is identified
 * by system id, cluster id and a DateTime version.
 */
using System;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.Services;
using System.Collections.Generic;
using System.ServiceModel;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentDataVerification
    {
        [OperationContract]
        ServiceReturn GetBackupLocationVerificationStatus(string sessionToken, out List<BackupLocationVerificationStatus> backupLocationVerificationStatuses);

        [OperationContract]
        ServiceReturn CheckIfCorruptionDetected(string sessionToken, out bool corruptionDetected);

        [OperationContract]
        ServiceReturn DismissAffectedVirtualMachine(string sessionToken, string virtualMachineSystemId, string clusterId,
            DateTime version);
    }
}
