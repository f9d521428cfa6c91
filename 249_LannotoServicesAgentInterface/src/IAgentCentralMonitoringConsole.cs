using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentCentralMonitoringConsole
    {
        /// <summary>
        /// These operations take no session token. The flag asks the
        /// agent to also check its backup locations when building the instance.
        /// </summary>
        [OperationContract]
        ServiceReturn RetrieveAgentInstance(bool checkBackupLocationsStatus, out CmcInstance cmcInstance);

        [OperationContract]
        ServiceReturn ResetHostReconnectionStatus(string hostId);

        [OperationContract]
        List<Lannoto.Contracts.Dto.MinifiedCmcInstanceBrief> GetSavedCMCInstance(bool deleteAfterRead);
    }
}
