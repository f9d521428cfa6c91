/*
 * Declares the WCF service contracts an agent exposes, grouped by area: notifications,
 * maintenance, drive migration, progress, reports, restore discovery, virtual machine summaries
 * and the MSP link. Every operation takes a session token as its first argument and returns an
 * AgentServiceReturn. Any data comes back through out parameters, which WCF carries in the reply
 * message. The interfaces hold no state; they only fix the call shapes that a client proxy and the
 * service implementation must share.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Agent.Interface.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Notifications;

namespace Lannoto.Agent.Interface
{
  #region Agent Interfaces

  [ServiceContract]
  public interface IAgentNotifications
  {
    [OperationContract]
    AgentServiceReturn SendNotificationAsync(string sessionToken, NotificationServer server, MessageNotification notification);

    /// <summary>
    /// The returned AgentServiceReturn reports the call itself, while success and message report
    /// the send, so a caller has to check both.
    /// </summary>
    [OperationContract]
    AgentServiceReturn SendEmail(string sessionToken, NotificationSetting notificationSetting, string subject, string body, bool isHtml, int token, List<string> filesToAttach, out bool success, out string message);

    [OperationContract]
    AgentServiceReturn ReloadNotificationSettings(string sessionToken, out bool success);
  }

  [ServiceContract]
  public interface IAgentMaintenance
  {
    [OperationContract]
    AgentServiceReturn BeginDeleteOldBackupFolders(string sessionToken, List<string> backupFolderList);

    /// <summary>
    /// Takes a batch of retention requests and returns the results plus freed space keyed by
    /// HostVmBackupLocationIdentifier; as a dictionary, it holds at most one entry per identifier.
    /// </summary>
    [OperationContract]
    AgentServiceReturn PerformRetention(string sessionToken,
      List<RetentionParameters> retentionArguments, out List<RetentionResults> retentionResults,
      out Dictionary<HostVmBackupLocationIdentifier, long> spacesFreed);
  }

  [ServiceContract]
  public interface IAgentMigrate
  {
    [OperationContract]
    AgentServiceReturn MigrateDrive(string sessionToken, MigrateParameters migrateParameters);
  }

  [ServiceContract]
  public interface IAgentProgress
  {
    /// <summary>
    /// Returns every progress container in one call, while GetProgressForJob returns only the one
    /// for a given jobId.
    /// </summary>
    [OperationContract]
    AgentServiceReturn GetProgress(string sessionToken, out List<ProgressContainer> progressList);

    [OperationContract]
    AgentServiceReturn GetProgressForJob(string sessionToken, string jobId, out ProgressContainer progress);
  }

  [ServiceContract]
  public interface IAgentReports
  {
    /// <summary>
    /// Returns two separate counts next to the jobs. Callers compiled against this interface may
    /// omit hostType, in which case default(HostType) is sent.
    /// </summary>
    [OperationContract]
    AgentServiceReturn GetArchivedOperations(string sessionToken, ArchivedOperationsQueryParameters archivedOperationsQueryParameters,
      out IEnumerable<ArchivedJob> archivedJobs, out int totalRecords, out int totalRecordsDisplay, HostType hostType = default(HostType));

    [OperationContract]
    AgentServiceReturn GetErrorHistory(string sessionToken, ErrorHistoryQueryParameters errorHistoryQueryParameters,
      out IEnumerable<ErrorMessage> errorMessages, out int totalRecords, out int totalRecordsDisplay);
  }

  [ServiceContract]
  public interface IAgentRestoreOperations
  {
    /// <summary>
    /// Narrows the results to configuredVmsToInclude; the unconfigured-location variant below has
    /// no such filter and otherwise takes the same location and isPrimary arguments.
    /// </summary>
    [OperationContract]
    AgentServiceReturn GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(string sessionToken, BackupLocation backupLocation, bool isPrimary, 
      List<ClusterVmIdentifier> configuredVmsToInclude, out List<VirtualMachineRestoreDetails> vmRestoreDetails);

    [OperationContract]
    AgentServiceReturn GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(string sessionToken, BackupLocation backupLocation, bool isPrimary,
      out List<VirtualMachineRestoreDetails> vmRestoreDetails);
  }

  [ServiceContract]
  public interface IAgentVirtualMachineSummary
  {
    [OperationContract]
    AgentServiceReturn GetVirtualMachineSummary(string sessionToken, List<ClusterVmIdentifier> clusterVmIdentifiers, out IEnumerable<VirtualMachineSummary> virtualMachineSummaries);

    [OperationContract]
    AgentServiceReturn GetVirtualMachineSummaryByHostId(string sessionToken, string hostId, out IEnumerable<VirtualMachineSummary> virtualMachineSummaries);

    /// <summary>
    /// hostErrors is a SortedList keyed by string, so its entries come back in key order and each
    /// key appears at most once. updateVmNamesInConfig follows the out parameter, which is legal in
    /// C#.
    /// </summary>
    [OperationContract]
    AgentServiceReturn DiscoverAndInsertVirtualMachines(string sessionToken, List<string> hostIds, out SortedList<string, ErrorMessage> hostErrors, bool updateVmNamesInConfig);

    [OperationContract]
    AgentServiceReturn GetInfrastructureSummary(string sessionToken, out IEnumerable<InfrastructureSummary> infrastructureSummaries);
  }

  [ServiceContract]
  public interface IAgentMspLink
  {
    [OperationContract]
    AgentServiceReturn HandleSplaLicense(string sessionToken, bool force);

    [OperationContract]
    AgentServiceReturn IsLannotoRmmAvailable(string sessionToken, out bool isAvailable);

    [OperationContract]
    AgentServiceReturn MspGetStatus(string sessionToken, out MspStatus mspStatus);

    /// <summary>
    /// Checks credentials and returns an MspStatus without an entity id. MspConnect below adds
    /// entityId and allowManagement but returns only the call result.
    /// </summary>
    [OperationContract]
    AgentServiceReturn MspTestConnection(string sessionToken, string portalKeyOrUsername, string portalPassword, out MspStatus mspStatus);

    [OperationContract]
    AgentServiceReturn MspConnect(string sessionToken, string entityId, string portalKeyOrUsername, string portalPassword, bool allowManagement);

    [OperationContract]
    AgentServiceReturn MspUnregister(string sessionToken);

    [OperationContract]
    AgentServiceReturn MspSendInfrastructureAsync(string sessionToken);

    /// <summary>
    /// Returns the welcome text together with a beta flag through two out parameters.
    /// </summary>
    [OperationContract]
    AgentServiceReturn MspRetrieveRegisterWelcomeMessage(string sessionToken, out string message, out bool isBeta);
  }
  #endregion Agent Interfaces
}
