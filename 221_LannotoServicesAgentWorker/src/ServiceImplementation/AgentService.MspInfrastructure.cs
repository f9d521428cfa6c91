/*
 * Exposes two MSP-related agent service operations. Each checks the caller's session token, then
 * delegates to the MSP provider held by providerFactory and wraps the outcome in a ServiceReturn.
 * Errors never escape as exceptions: a rejected token or any thrown exception becomes an error
 * result with its own code string, and a caught exception is kept as the inner exception.
 */
using Lannoto.Base.Errors;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using WelleRix.Contracts.Dto;
using Microsoft.Owin.Hosting;
using System;
using System.Net.Http.Formatting;
using System.Reactive.Concurrency;
using System.ServiceModel;
using ContractMapper = Lannoto.Contracts.Mappers;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation {
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts, IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration {
        public ServiceReturn MspSendInfrastructureAsync(string sessionToken) {
            try {
                if (!VerifySessionToken(sessionToken)) {
                    return ContractMapper.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_454"));
                }

                // Success is returned once this provider call comes back without throwing. The
                // false argument is passed through as is, and its meaning is defined by the
                // provider.
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);
                return ContractMapper.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex) {
                return ContractMapper.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_455", ex));
            }
        }

        public ServiceReturn MspRetrieveRegisterWelcomeMessage(string sessionToken, out string message, out bool isBeta) {
            // Out parameters must be assigned before any return. So when the token is rejected,
            // the caller receives an empty message and isBeta false.
            message = string.Empty;
            isBeta = false;
            try {
                if (!VerifySessionToken(sessionToken)) {
                    return ContractMapper.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_548"));
                }

                // The provider fills message through its out parameter, and its boolean return
                // value becomes isBeta.
                isBeta = providerFactory.MspProvider.MspRetrieveRegisterWelcomeMessage(out message);
                return ContractMapper.Service.Response.Map(ServiceReturnResult.Success);
            } catch (Exception ex) {
                return ContractMapper.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_549", ex));
            }
        }
    }
}
