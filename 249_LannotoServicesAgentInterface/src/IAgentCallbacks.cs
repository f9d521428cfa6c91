/*
 * WCF contract whose single operation returns pending callbacks, keyed by string, as an out
 * dictionary beside a status result.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentCallbacks
    {
        [OperationContract]
        ServiceReturn GetPendingCallbacks(out Dictionary<string, CallbackArgument> callbacks);
    }
}
