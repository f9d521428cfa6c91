/*
 * Error history is read through a token-based query. BeginErrorMessageQuery returns a query token,
 * and the caller passes it with its session token to the validity, paging, job-id and detail
 * calls. Both paging operations return a batch of messages plus a flag saying whether more remain.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentErrorHistory
    {
        [OperationContract]
        ServiceReturn BeginErrorMessageQuery(string sessionToken, out string queryToken, DateTime? from = null, DateTime? to = null, IEnumerable<string> vmGuids = null);

        [OperationContract]
        ServiceReturn IsErrorHistoryQueryTokenValid(string sessionToken, string queryToken, out bool isValid);

        /// <summary>
        /// maxItems defaults to Int32.MaxValue, so a caller compiled against this interface that
        /// omits it sets no practical per-call limit. The caller calls again with the same token
        /// while moreErrorsAvailable is true.
        /// </summary>
        [OperationContract]
        ServiceReturn GetNextErrorMessages(string sessionToken, string queryToken, out List<ErrorMessage> errorMessages, out bool moreErrorsAvailable, int maxItems = Int32.MaxValue);

        [OperationContract]
        ServiceReturn GetNewErrorMessages(string sessionToken, string queryToken, out List<ErrorMessage> errorMessages, out bool moreErrorsAvailable, int maxItems = Int32.MaxValue);

        [OperationContract]
        ServiceReturn<string> GetErrorJobIdFromId(string sessionToken, string queryToken, string id);

        [OperationContract]
        ServiceReturn GetFullErrorMessagesForJobs(string sessionToken, string queryToken,
            IEnumerable<string> jobIds, out List<ErrorMessage> errorMessages);

        [OperationContract]
        ServiceReturn GetFullErrorMessages(string sessionToken, string queryToken,
            IEnumerable<string> errorIds, out List<ErrorMessage> errorMessages);
    }
}
