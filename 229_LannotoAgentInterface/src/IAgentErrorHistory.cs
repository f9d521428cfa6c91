/*
 * Declares the WCF contract for paged reads of stored error messages. A caller opens a query with
 * BeginErrorMessageQuery, which gives out a query token. It passes that token to the fetch and
 * lookup operations, can test it with IsErrorHistoryQueryTokenValid, and releases it with
 * EndErrorMessageQuery.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    [ServiceContract]
    public interface IAgentErrorHistory
    {
        /// <summary>
        /// The date range and VM filter are optional. Their C# defaults apply only to callers
        /// compiled against this interface, not to clients built from the service metadata.
        /// </summary>
        [OperationContract]
        AgentServiceReturn BeginErrorMessageQuery(string sessionToken, out string queryToken, DateTime? from = default(DateTime?), DateTime? to = default(DateTime?), IEnumerable<string> vmGuids = null);

        [OperationContract]
        AgentServiceReturn IsErrorHistoryQueryTokenValid(string sessionToken, string queryToken, out bool isValid);

        /// <summary>
        /// maxItems defaults to int.MaxValue, so no cap is set unless a value is passed.
        /// moreErrorsAvailable tells the caller whether to ask again.
        /// </summary>
        [OperationContract]
        AgentServiceReturn GetNextErrorMessages(string sessionToken, string queryToken, out List<ErrorMessage> errorMessages, out bool moreErrorsAvailable, int maxItems = int.MaxValue);

        [OperationContract]
        AgentServiceReturn GetNewErrorMessages(string sessionToken, string queryToken, out List<ErrorMessage> errorMessages, out bool moreErrorsAvailable, int maxItems = int.MaxValue);

        [OperationContract]
        AgentServiceReturn GetErrorMessagesForJobs(string sessionToken, string queryToken, IEnumerable<string> jobIds, out List<ErrorMessage> errorMessages);

        [OperationContract]
        AgentServiceReturn GetFullErrorMessagesForJobs(string sessionToken, string queryToken, IEnumerable<string> jobIds, out List<ErrorMessage> errorMessages);

        [OperationContract]
        AgentServiceReturn GetErrorMessages(string sessionToken, string queryToken, IEnumerable<string> errorIds, out List<ErrorMessage> errorMessages);

        [OperationContract]
        AgentServiceReturn GetFullErrorMessages(string sessionToken, string queryToken, IEnumerable<string> errorIds, out List<ErrorMessage> errorMessages);

        [OperationContract]
        AgentServiceReturn EndErrorMessageQuery(string sessionToken, string queryToken);
    }
}
