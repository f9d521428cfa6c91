/*
 * WCF contract to submit a Job object or abort a job by its string identifier, each call answered
 * with a ServiceReturn.
 */
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Services.BackupAgent.Interface
{
    [ServiceContract]
    public interface IBackupAgentJobManagement
    {
        [OperationContract]
        ServiceReturn AddJob(Job job);

        [OperationContract]
        ServiceReturn AbortJob(string jobId);
    }
}
