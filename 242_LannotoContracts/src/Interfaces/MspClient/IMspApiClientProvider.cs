/*
 * Client for a management portal API. It registers and authenticates an agent and holds its login,
 * authentication, RSA key and MSP details. It downloads backup settings and sends error syncs,
 * operation history, alerts, storage statistics and SPLA usage. It also sends infrastructure,
 * instruction responses, installation status and the timezone. Reset members and Stop are declared
 * as well.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.SPLA2;
using WelleRix.Contracts.Dto.AgentApi.Access;
using WelleRix.Contracts.Dto.AgentApi.Billing;
using WelleRix.Contracts.Dto.AgentApi.Config;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.AgentApi.SyncError;
using WelleRix.Contracts.Dto.Enums.Common;
using System.Security.Cryptography;
using WelleRix.Contracts.Dto.InstructionResponses;

namespace Lannoto.Contracts.Interfaces.MspClient {
    public interface IMspApiClientProvider {
        AgentLoginDetails AgentLoginDetails { get; }
        AgentAuthenticationDetails AgentAuthenticationDetails { get; }
        ConfigDownloadResponse DownloadBackupSettings();
        RSACryptoServiceProvider AgentRsaKey { get; }
        MspDetails AgentMspDetails { get; }

        bool IsClientVersionSupported();

        string GenerateAccessKey(string agentId, string agentPassword);

        /// <summary>
        /// Both credentials are optional. The same pair of optional arguments appears on
        /// GetAgentMspDetails and Register.
        /// </summary>
        AgentConnectionStatus TestConnection(string portalKeyOrUsername = "", string portalPassword = "");

        MspDetails GetAgentMspDetails(string portalKeyOrUsername = "", string portalPassword = "");

        /// <summary>
        /// Only entityId is required. allowManagement defaults to true, and the other arguments are
        /// optional.
        /// </summary>
        void Register(string entityId, string portalKeyOrUsername = "", string portalPassword = "", bool allowManagement = true, string migratedAgentId = "");

        /// <summary>
        /// Authenticate takes an entity id, while RenewAuthenticate takes none.
        /// </summary>
        void Authenticate(string entityId);
        void RenewAuthenticate();

        void GenerateAndSendPkc();

        string GetInstructionPublicKey();

        void SendTimezone();
        
        bool IsAllowed();

        void SetGlobalConfigManagedByVellaRel(bool value);

        void Unregister();

        bool AddErrorSync(AgentSyncErrorInformation agentErrorSyncInformation);

        bool AddOperationHistory(List<ArchivedJob> archivedJobs);

        bool AddFreeSpaceAlert(ArchivedJob archivedJob);
        bool AddStorageStatistics(List<StorageStatistic> storageStatistics);
        /// <summary>
        /// force defaults to false, so a plain call does not force the SPLA handling.
        /// </summary>
        void HandleSplaLicense(bool force = false);

        void ResetSplaLicense();

        bool AddSplaUsage(SplaUsage splaUsage);

        /// <summary>
        /// forceSend is required here, unlike the optional force flag of HandleSplaLicense.
        /// </summary>
        bool SendInfrastructure(bool forceSend);
        bool SendInfrastructurePing();
        bool SendInstructionResponse(InstructionResponse instructionResponse);
        SplaKeyResponse GetLatestSplaKey();
        void ResetInfrastructure();

        void ResetAuthenticationDetails();

        void Stop();

        void SendInstallationStatus(InstallationStatus status);
        List<RefreshOffsiteLocationDetails> RefreshAccountsDetailsManagedByCmc();
        
        /// <summary>
        /// Declared next to a Safe variant that takes the same force argument, while
        /// AddStorageStatistics takes a list instead.
        /// </summary>
        void SendStorageStatistics(bool force);
        void SafeSendStorageStatistics(bool force);
    }
}
