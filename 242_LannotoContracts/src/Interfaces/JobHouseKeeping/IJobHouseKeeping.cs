/*
 * Lists the bookkeeping done around jobs. This covers encryption key usage and retention, error
 * history and UI messages, and job history. It also covers reset flags and VM state,
 * notifications, charts, retention, the activity list and interim summaries. The rest are
 * concurrency limits, management-console updates, SPLA usage, sandbox restores and storage
 * billing. Most members take a job id or an operation type with its result, parameters or
 * retrospective.
 */
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;

namespace Lannoto.Contracts.Interfaces.JobHouseKeeping {
    public interface IJobHouseKeeping {

        /// <summary>
        /// Takes any number of passwords through params, so one call can pass none, one or several.
        /// </summary>
        void UpdateEncKeyLastUsed(params string[] passwords);

        void DeleteMasterEncKeysIfRetentionPeriodExceeded();

        /// <summary>
        /// action is optional and takes an ErrorMessage, the same type as the items in messages.
        /// </summary>
        void InsertErrorHistory(IEnumerable<ErrorMessage> messages, Action<ErrorMessage> action = null);

        void SendErrorMessageToUi(ErrorMessage message);

        /// <summary>
        /// Returns a replication job id through the out parameter, a value that UpdateCmc also
        /// accepts as an optional argument.
        /// </summary>
        void InsertJobHistory(Job job, out string replicationJobId);

        void UpdateResetFlags(JobOperationType jobOperationType, BaseOperationResult operationResult, BaseOperationParameters operationParameters);

        /// <summary>
        /// Identifies the virtual machine by its database id, while UpdateCharts and Retention use
        /// the system id.
        /// </summary>
        void UpdateVmState(JobOperationType jobOperationType, BaseOperationResult operationResult, string virtualMachineDbId);

        void SendNotifications(Job job);

        void UpdateCharts(string jobId, TriggerType jobTriggerType, JobOperationType operationType, BaseOperationResult operationResult, BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId);

        void Retention(string jobId, string hostId, string virtualMachineSystemId, JobOperationType operationType, BaseOperationResult operationResult, BaseOperationRetrospective operationRetrospective);

        /// <summary>
        /// Both of these calls take only the job id of a job that is ready.
        /// </summary>
        void RemoveReadyJobFromActivity(string jobId);
        void ReadyJobUiCallback(string jobId);
        void UpdateVirtualMachineSummaryInterim(InterimJobValues job);
        void UpdateReplicationSummaryInterim(InterimJobValues job);

        bool SetMaxConcurrency(JobOperationType operationType, string hostId, BaseOperationResult operationResult);

        /// <summary>
        /// replicationJobId is optional, matching the out value produced by InsertJobHistory.
        /// </summary>
        void UpdateCmc(string jobId, string replicationJobId = "");

        /// <summary>
        /// The result here is the shared BaseResult type, not the BaseOperationResult used by the
        /// other members.
        /// </summary>
        void AddSplaUsage(JobOperationType jobOperationType, Vmb.SharedContracts.Data.Controllers.BaseResult jobResult, string hostId, string clusterId, string virtualMachineSystemId, string vmName);
        void AddSuccessfulSandboxRestoreToConfig(Job job);
        IHost GetNodeWhereVmIsRunningAndUpdate(BaseOperationResult operationResult, string hostId, string virtualMachineSystemId, string virtualMachineDatabaseId);

        /// <summary>
        /// Takes exactly the same arguments, in the same order, as UpdateCharts.
        /// </summary>
        void UpdateStorageBilling(string jobId, TriggerType jobTriggerType, JobOperationType operationType, BaseOperationResult operationResult, BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId);
    }
}
