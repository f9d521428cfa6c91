/*
 * Declares the agent's contract with a management portal. It covers start, stop and status,
 * registration and credentials, and sending infrastructure, operation history, free space alerts,
 * usage and instruction responses. It also covers a signaler connection with a store of active
 * instruction responses keyed by string id. Several sends come in pairs: a plain method and a
 * Safe-prefixed variant. Some Safe variants carry an Async suffix but still return void or bool.
 */
using Lannoto.Contracts.Data.Controllers;
using System.Collections.Generic;
using System.Security.Cryptography;
using WelleRix.Contracts.Dto.AgentApi.Access;
using WelleRix.Contracts.Dto.AgentApi.Config;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.SPLA2;
using System;

namespace Lannoto.Contracts.Interfaces.MspClient
{
    public interface IMspProvider
    {
        #region Common Methods
        void Start();
        void Stop();
        MspStatus GetStatus();
        /// <summary>
        /// Both credentials default to empty strings, so a connection test can be called with no
        /// arguments.
        /// </summary>
        MspStatus PortalTestConnection(string portalKeyOrUsername = "", string portalPassword = "");
        /// <summary>
        /// Only entityId is required. By default management is allowed, PKI, infrastructure and
        /// timezone are all sent, and migratedAgentId is empty.
        /// </summary>
        void PortalAuthenticate(string entityId, string portalKeyOrUsername = "", string portalPassword = "", bool allowManagement = true, bool generateAndSendPki = true, bool sendInfrastructure = true,
            bool sendTimezone = true, string migratedAgentId = "");
        void PortalUnregister();
        void PortalGenerateAndSendPki();
        bool PortalIsClientVersionSupported();
        bool PortalIsAllowed();
        void Reconnect();
        string GetInstructionPublicKey();
        void HandleSubscriptionLicense(bool force);
        void SafePortalGenerateAndSendPkcAsync();
        bool PortalSendInfrastructure(bool forceSend);
        void SafePortalSendInfrastructurePingAsync();
        ConfigDownloadResponse DownloadBackupSettings();
        void SafePortalSendInfrastructureAsync(bool forceSend);
        /// <summary>
        /// Overload that adds onlyWhenActive to the forceSend flag.
        /// </summary>
        void SafePortalSendInfrastructureAsync(bool forceSend, bool onlyWhenActive);
        bool SafePortalAddOpeartionHistory(List<ArchivedJob> archivedJobs);
        bool PortalAddOperationHistory(List<ArchivedJob> archivedJobs);
        bool SafePortalAddFreeSpaceAlert(ArchivedJob archivedJob);
        bool PortalAddFreeSpaceAlert(ArchivedJob archivedJob);
        bool PortalAddSplaUsage(SplaUsage splaUsage);
        bool PortalSendInstructionResponse(InstructionResponse instructionResponse);
        bool SafePortalSendInstructionResponseAsync(InstructionResponse instructionResponse);
        void PortalResetInfrastructure();
        void SendActivity(List<ProgressContainer> progress);
        #endregion

        #region MspConnection Common Methods
        /// <summary>
        /// AgentId and Initialised are the only settable properties in this region. The other
        /// connection properties are read-only.
        /// </summary>
        string AgentId { get; set; }
        bool Initialised { get; set; }
        void EstablishSignalerConnection();
        void EstablishSignalerConnectionAsync();
        void DisconnectSignalerConnection();
        AgentLoginDetails AgentLoginDetails { get; }
        AgentAuthenticationDetails AgentAuthenticationDetails { get; }
        RSACryptoServiceProvider AgentRsaKey { get; }
        MspDetails AgentMspDetails { get; }
        bool SocketConnected { get; }
        int ActiveMode { get; }
        /// <summary>
        /// These four members form a store of in-flight instruction responses. Get, remove and
        /// timestamp update all look an entry up by the same string id.
        /// </summary>
        void AddActiveInstructionResponse(InstructionResponse instructionResponse);
        InstructionResponse GetActiveInstructionResponse(string id);
        void RemoveActiveInstructionResponse(string id);
        void UpdateActiveInstructionResponseTimestamp(string id);
        void SetSignalerReconnectionInterval(int seconds);
        void ResetMspState();
        /// <summary>
        /// Returns a bool and passes the message through an out parameter, so callers read both.
        /// </summary>
        bool MspRetrieveRegisterWelcomeMessage(out string message);
        event EventHandler<MspEventArgs> MspEventHandler;
        void SendInstallationStatus(InstallationStatus status);
        void SendStorageStatistics(bool force);
        void SafeSendStorageStatistics(bool force);
        bool SafeRefreshAccountsDetailsManagedByCmcAsync();
        void RefreshAccountsDetailsManagedByCmc();
        /// <summary>
        /// Each event delivers a whole list of offsite location details, not one item.
        /// </summary>
        event Action<List<RefreshOffsiteLocationDetails>> OnRefreshOffsiteLocationDetails;
        #endregion
    }
}
