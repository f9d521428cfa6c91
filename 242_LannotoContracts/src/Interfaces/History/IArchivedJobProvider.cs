using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;

namespace Lannoto.Contracts.Interfaces.History
{
    /// <summary>
    /// Store for job history, with one-off filtered reads and token-based paged queries.
    /// </summary>
    public interface IArchivedJobProvider
    {
        int CountAll();

        IEnumerable<ArchivedJob> Get(ArchivedOperationsQueryParameters parameters,
            out int totalRecordsDisplay, List<HostType> hostTypeList = null);

        List<ArchivedJob> Get(OperationHistoryFilter filter, out int totalRecords);

        /// <summary>
        /// Inserts the Job and related Ops/VVols/Messages/BackupFiles into the db and returns the job id (it can be server generated)
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        string Insert(Job job);

        /// <summary>
        /// Used when the job is recorded in its final state instead of being inserted and updated
        /// later.
        /// </summary>
        string InsertComplete(Job job);

        /// <summary>
        /// Updates job along with Messages and other stuff if applicable
        /// </summary>
        string Update(Job job);

        string UpsertJobAsSkipped(Job job, BaseResult result);

        /// <summary>
        /// includeExactDateMatchInDeletion decides whether jobs dated exactly dateFrom are also
        /// marked.
        /// </summary>
        void MarkOlderJobsAsDeleted(HostVmBackupLocationIdentifier hostVmBackupLocationIdentifierr,
            JobOperationType jobOperationType, DateTime dateFrom, bool includeExactDateMatchInDeletion);

        void MarkJobsAsVirtualMachine();

        ArchivedJob GetByJobId(string jobId);
        ArchivedJob GetJobResult(string jobId);

        /// <summary>
        /// Returns the result of all jobs with the specified id in a single function. Is Needed for complex vm-jobs on the PortalAgent and will 
        /// Get Backup-JobRetrospective, vSAN-Backup-JobRetrospective, Varchive-JobRetrospectiev, V-Snapshot-JobRetrospective, Vreplicationsnapshot-JobRetrospectve
        /// and merge all of them into a single JobResuzlt for the whole
        /// </summary>
        /// <param name="jobIds"></param>
        /// <returns></returns>
        List<ArchivedJob> GetJobResult(List<string> jobIds);

        List<ArchivedJob> GetLatest(ClusterVmIdentifier clusterVmIdentifier,
            List<JobOperationType> jobOperationTypes = null, List<JobSubOperationType> jobSubOperationTypes = null,
            List<BaseResult> resultTypes = null);

        /// <summary>
        /// Returns a query token for GetNew and GetNext; call EndQuery when done, and check
        /// IsQueryTokenValid before reusing a token.
        /// </summary>
        string BeginQuery(DateTime? from = null, DateTime? to = null,
            ArchivedJobQueryParameters archivedJobQueryParameters = null);

        /// <summary>
        /// moreJobsAvailable tells the caller to keep paging; the default maxItems means no page
        /// limit.
        /// </summary>
        List<ArchivedJob> GetNew(string queryGuid, out bool moreJobsAvailable, int maxItems = int.MaxValue);

        List<ArchivedJob> GetNext(string queryGuid, out bool moreJobsAvailable, int maxItems = int.MaxValue);

        List<ArchivedJob> GetSets(int maxItems = int.MaxValue); // Sets means job sets

        void EndQuery(string queryGuid);

        bool IsQueryTokenValid(string queryGuid);

        List<string> GetLatestDisconnectedHostIds();

        void DeleteByJobId(string jobId);
    }
}
