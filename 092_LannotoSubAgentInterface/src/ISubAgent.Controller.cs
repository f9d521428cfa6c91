/*
 * Defines the WCF contract for running and steering job groups on a sub-agent. StartGroupOperation
 * sends the whole JobGroup, and every later call names the group only by its string jobGroupId,
 * either to abort, pause, resume or remove it or to read progress, status, results, errors or one
 * job's details back through out parameters. Each call takes the session token first and reports
 * its own outcome in the returned SubAgentServiceReturn.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.SubAgent.Interface
{
    [ServiceContract]
    public interface ISubAgentControllerOperations
    {
        [OperationContract]
        SubAgentServiceReturn StartGroupOperation(string sessionToken, JobGroup jobGroup);

        [OperationContract]
        SubAgentServiceReturn AbortGroupOperation(string sessionToken, string jobGroupId);

        [OperationContract]
        SubAgentServiceReturn IsGroupOperationAborting(string sessionToken, string jobGroupId, out bool aborting);

        [OperationContract]
        SubAgentServiceReturn AbortGroupCurrent(string sessionToken, string jobGroupId);

        [OperationContract]
        SubAgentServiceReturn AbortOperation(string sessionToken, string jobGroupId, string jobId);

        [OperationContract]
        SubAgentServiceReturn PauseGroupOperation(string sessionToken, string jobGroupId);

        [OperationContract]
        SubAgentServiceReturn ResumeGroupOperation(string sessionToken, string jobGroupId);

        [OperationContract]
        SubAgentServiceReturn RemoveGroupOperation(string sessionToken, string jobGroupId);

        [OperationContract]
        SubAgentServiceReturn GetGroupOperationProgress(string sessionToken, string jobGroupId,
            out SortedList<string, BaseProgressObject> progress);

        /// <summary>
        /// Returns three views in one reply: a status per key, a progress object per key, and one
        /// status for the whole group. SortedList holds each key once and rejects null keys.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetGroupOperationStatus(string sessionToken, string jobGroupId,
            out SortedList<string, OperationControllerStatus> jobstatus,
            out SortedList<string, BaseProgressObject> progress,
            out OperationControllerStatus status
            );

        /// <summary>
        /// Narrows to a single job, picked by jobId inside jobGroupId, and returns the Job with its
        /// own status and its list of ErrorMessage entries.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetGroupOperationJobDetails(string sessionToken, string jobGroupId,
            string jobId,
            out Job job,
            out OperationControllerStatus jobStatus,
            out List<ErrorMessage> errorMessages
            );

        [OperationContract]
        SubAgentServiceReturn GetGroupOperationResults(string sessionToken, string jobGroupId,
            out SortedList<string, BaseOperationResult> result);

        [OperationContract]
        SubAgentServiceReturn GetGroupOperationErrors(string sessionToken, string jobGroupId,
            out SortedList<string, List<ErrorMessage>> errors);
    }
}
