/*
 * WCF contract for the central monitoring console: fetch the agent as a CmcInstance, optionally
 * checking backup locations, or reset one host's reconnection status.
 */
using System.ServiceModel;
using Lannoto.Agent.Interface.Data;
using Lannoto.Contracts.Data.CentralMonitoringConsole;

namespace Lannoto.Agent.Interface
{
    [ServiceContract]
    public interface IAgentCentralMonitoringConsole
    {
        [OperationContract]
        AgentServiceReturn RetrieveAgentInstance(bool checkBackupLocationsStatus, out CmcInstance cmcInstance);

        [OperationContract]
        AgentServiceReturn ResetHostReconnectionStatus(string hostId);
    }
}
