/*
 * Declares the WCF contract for reading archived job history. It works by query token.
 * BeginJobHistoryQuery opens a query over a date range and parameters, the Next and New calls page
 * through it, and EndJobHistoryQuery closes it. The other calls look up one job, several jobs by
 * id, or the file changes of one archived job.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    [ServiceContract]
    public interface IAgentHistory
    {
        [OperationContract]
        AgentServiceReturn GetFileChangesForArchivedJob(string sessionToken, string archivedJobId, out List<JobFile> files);

        /// <summary>
        /// Unlike BeginErrorMessageQuery, from, to and parameters have no defaults, so every caller
        /// must pass them, even as null.
        /// </summary>
        [OperationContract]
        AgentServiceReturn BeginJobHistoryQuery(string sessionToken, out string queryToken, DateTime? from, DateTime? to, ArchivedJobQueryParameters parameters);

        [OperationContract]
        AgentServiceReturn IsJobHistoryQueryTokenValid(string sessionToken, string queryToken, out bool isValid);

        [OperationContract]
        AgentServiceReturn GetNextJobHistoryEntries(string sessionToken, string queryToken, out List<ArchivedJob> archivedJobs, out bool moreJobsAvailable, int maxItems = int.MaxValue);

        [OperationContract]
        AgentServiceReturn GetNewJobHistoryEntries(string sessionToken, string queryToken, out List<ArchivedJob> archivedJobs, out bool moreJobsAvailable, int maxItems = int.MaxValue);

        [OperationContract]
        AgentServiceReturn EndJobHistoryQuery(string sessionToken, string queryToken);

        [OperationContract]
        AgentServiceReturn GetJobHistoryEntryDetails(string sessionToken, string archivedJobId, out ArchivedJob archivedJob);

        [OperationContract]
        AgentServiceReturn GetJobResult(string sessionToken, string jobId, out ArchivedJob archivedJob);

        [OperationContract]
        AgentServiceReturn GetMultipleJobResults(string sessionToken, List<string> jobIds, out List<ArchivedJob> archivedJobs);

        /// <summary>
        /// Takes no query token. maxItems defaults to int.MaxValue, so the list is uncapped unless
        /// a limit is passed.
        /// </summary>
        [OperationContract]
        AgentServiceReturn GetJobHistorySets(string sessionToken, out List<ArchivedJob> archivedJobs, int maxItems = int.MaxValue);
    }
}
