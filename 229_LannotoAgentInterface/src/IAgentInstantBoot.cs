/*
 * Declares the WCF contract for reading the instant-boot state of virtual machines: lists of
 * booted VM ids, their count, one VM's InstantBootData, and the outcome of a delete as a flag plus
 * an error message.
 */
using System.Collections.Generic;
using System.ServiceModel;

using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    [ServiceContract]
    public interface IAgentInstantBoot
    {
        [OperationContract]
        AgentServiceReturn GetInstantBootedVMs(string sessionToken, out List<string> bootedVmIds);

        [OperationContract]
        AgentServiceReturn GetNumberOfInstantBootVMs(string sessionToken, out int numberOfVMs);

        [OperationContract]
        AgentServiceReturn GetListOfInstantBootVMs(string sessionToken, out List<string> bootedVmIds);

        [OperationContract]
        AgentServiceReturn GetInstantBootVm(string sessionToken, string bootedVmId, out InstantBootData instantBootData);

        [OperationContract]
        AgentServiceReturn GetInstantBootDeleteResult(string sessionToken, out bool deleteResult, out string errorMessage);
    }
}
