/*
 * WCF contract that clients poll with their session token for pending callbacks, which come back
 * keyed by string.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
	[ServiceContract]
	public interface IAgentCallbacks
	{
        [OperationContract]
		AgentServiceReturn GetPendingCallbacks(string sessionToken, out Dictionary<string, CallbackArgument> callbacks);

        /// <summary>
        /// Same poll, also returning a list of ProgressContainer entries as a second out value.
        /// </summary>
        [OperationContract]
        AgentServiceReturn GetPendingCallbacksAndProgress(string sessionToken, out Dictionary<string, CallbackArgument> callbacks, out List<ProgressContainer> progressList);
    }
}
