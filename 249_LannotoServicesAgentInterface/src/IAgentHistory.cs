/*
 * Job history works like a cursor. BeginJobHistoryQuery returns a query token for a date range and
 * filter parameters, the paging calls read entries with it, and EndJobHistoryQuery releases it.
 * Lookups by job id and GetJobHistorySets need no query token.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentHistory
    {
        /// <summary>
        /// Unlike the error-history query, from and to have no default values here, so every caller
        /// must pass them, even as null.
        /// </summary>
        [OperationContract]
        ServiceReturn BeginJobHistoryQuery(string sessionToken, out string queryToken, DateTime? from, DateTime? to, ArchivedJobQueryParameters parameters);
        [OperationContract]
        ServiceReturn IsJobHistoryQueryTokenValid(string sessionToken, string queryToken, out bool isValid);
        [OperationContract]
        ServiceReturn GetNextJobHistoryEntries(string sessionToken, string queryToken, out List<ArchivedJob> archivedJobs, out bool moreJobsAvailable, int maxItems = Int32.MaxValue);
        [OperationContract]
        ServiceReturn GetNewJobHistoryEntries(string sessionToken, string queryToken, out List<ArchivedJob> archivedJobs, out bool moreJobsAvailable, int maxItems = Int32.MaxValue);
        [OperationContract]
        ServiceReturn EndJobHistoryQuery(string sessionToken, string queryToken);
        [OperationContract]
        ServiceReturn GetJobResult(string sessionToken, string jobId, out ArchivedJob archivedJob);
        /// <summary>
        /// For one list of ids it fills two lists: the archived jobs and the
        /// VirtualMachineSummaryBackup entries in cdpResults.
        /// </summary>
        [OperationContract]
        ServiceReturn GetMultipleJobResults(string sessionToken, List<string> jobIds,out List<ArchivedJob> archivedJobs, out List<VirtualMachineSummaryBackup> cdpResults);
        [OperationContract]
        ServiceReturn GetJobHistorySets(string sessionToken, out List<ArchivedJob> archivedJobs, int maxItems = Int32.MaxValue);
    }
}
