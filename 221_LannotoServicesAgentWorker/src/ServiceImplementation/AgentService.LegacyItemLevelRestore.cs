/*
 * Forwards item-level restore calls, Exchange item-level restore calls and a connection test from
 * the agent service to the backup sub-agent through CallSubAgentService, one proxy call per
 * method. Each method declares locals outside an anonymous delegate, lets the delegate fill them
 * from the proxy reply, and builds its ServiceReturn from them after the call returns. Every
 * method handles failure the same way. A ProxyCommunicationFailureException becomes an
 * AgentUnavailableException naming the backup agent machine, and any other exception goes to
 * ErrorContractExceptionHelper with a resource key and its localized text, then to
 * RethrowServiceException. Older overloads supply a host type, a backup location or null
 * identifiers and pass control to the V7 methods, while TestConnection also writes the sub-agent's
 * authentication token into the shared configuration.
 */
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Mappers;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Providers.Config;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Services.Agent.Interface.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Services.BackupAgent.Interface;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Owin;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Configuration;
using System.ServiceModel;
using System.Text;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using ConfigurationManager = Lannoto.Providers.Config.ConfigurationManager;
using System.Security.Cryptography.X509Certificates;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.Overrides;
using Lannoto.Providers.Exchange;
using Lannoto.Providers.History;
using Lannoto.Providers.OffsiteServer;
using Lannoto.Providers.OffsiteServer.Client;
using Lannoto.Providers.ProfileMigration;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Proxmox.Installers;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.SblStore;
using Lannoto.Resources.Strings.Exceptions;
using Lannoto.Store.Operation.Genesis;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using System.Web;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    /// <summary>
    /// Represents the Backup Agent service interface. This is the entry point for a Backup Agent.
    /// </summary>
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts, IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration
    {
        #region Item Level Restore

        /// <summary>
        /// Oldest overload of the virtual disk listing. It fixes hostType to HostType.HyperV and
        /// forwards every other argument unchanged, so any caller reaching this signature is
        /// treated as Hyper-V. The backup location is still a string at this level and is converted
        /// one step further down.
        /// </summary>
        public ServiceReturn<Tuple<string, FileTimePair, bool, bool, VdInfo>> ItemLevelRestoreListVirtualDisks(string sessionToken, string restoreFromBackupLocation, string restoreAdditionalInformation, string path, DateTime timestamp, string password, bool encrypted)
        {
            // Example: a call with location text, a path and a timestamp reaches the
            // eight-argument overload with HostType.HyperV added as its last argument.
            return ItemLevelRestoreListVirtualDisks(sessionToken, restoreFromBackupLocation, restoreAdditionalInformation, path, timestamp, password, encrypted, HostType.HyperV);
        }

        /// <summary>
        /// Middle overload, which callers use when they know the host type but not the customer,
        /// cluster or VM system.
        /// </summary>
        public ServiceReturn<Tuple<string, FileTimePair, bool, bool, VdInfo>> ItemLevelRestoreListVirtualDisks(string sessionToken, string restoreFromBackupLocation, string restoreAdditionalInformation, string path, DateTime timestamp, string password, bool encrypted, HostType hostType)
        {
            // The string location is parsed into the BackupLocation enum with AsEnum before the
            // call. customerId, clusterId and vmSystemId are passed as null, so this path never
            // names a specific customer, cluster or VM system to the sub-agent.
            return ItemLevelRestoreListVirtualDisksV7(sessionToken, restoreFromBackupLocation.AsEnum<Vmb.SharedContracts.Data.Config.BackupLocation>(), restoreAdditionalInformation, path, timestamp, password, encrypted, hostType, null, null, null);
        }

        /// <summary>
        /// Versioned entry point that both older overloads reach. It makes exactly one call to the
        /// sub-agent and returns the sub-agent's ServiceReturn as its result.
        /// </summary>
        public ServiceReturn<Tuple<string, FileTimePair, bool, bool, VdInfo>> ItemLevelRestoreListVirtualDisksV7(string sessionToken, BackupLocation restoreFromLocation, string restoreAdditionalInformation, string path, DateTime timestamp, string password, bool encrypted, HostType hostType, string customerId, string clusterId, string vmSystemId)
        {
            try
            {
                // Both locals are declared outside the delegate because the anonymous method
                // captures them by reference. They are written inside the delegate and read only
                // after CallSubAgentService returns. If the delegate never runs, res keeps its
                // default value.
                ServiceReturn res = default;
                List<VirtualDiskInfo> backupAgentVirtualDisks = default;
                // The generic argument names the sub-agent interface for this group of calls, and
                // the trailing string names the operation. The delegate itself receives the proxy
                // typed as IBackupAgentService.
                CallSubAgentService<IBackupAgentItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
	                // The host type and the three identifiers go to the sub-agent as received,
	                // including the nulls supplied by the older overloads. The sub-agent writes
	                // its disk list through the out parameter, and its status comes back as the
	                // return value.
	                res = serviceProxy.ItemLevelRestoreListVirtualDisksV7(sessionToken, restoreFromLocation, restoreAdditionalInformation, path, timestamp, password, encrypted, out backupAgentVirtualDisks, hostType, customerId, clusterId, vmSystemId);
                }, "ItemLevelRestoreListVirtualDisks");
                // res is returned without rewrapping, so status and message come straight from the
                // sub-agent.
                return res;
            }
            catch (ProxyCommunicationFailureException)
            {
                // A transport failure to the sub-agent is reported as the backup agent being
                // unavailable. The exception carries the machine from the backup agent endpoint
                // configuration, the agent's full name and a localized message, but not the
                // original exception. This catch must stay above the general Exception catch,
                // because C# rejects a general catch placed before a more specific one.
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
                // The localized text and its resource key are passed together so the contract
                // helper has both. The key is repeated as a literal on the next line and must
                // match the one looked up here.
                string errorMessage = _MachineStrings.GetString("STR_ERROR_LIST_VIRTUAL_DISKS_FULL");
                string resourceName = "STR_ERROR_LIST_VIRTUAL_DISKS_FULL";
                // When the helper returns true, the bare throw rethrows the caught exception
                // unchanged and keeps its original stack trace.
                if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
                {
                    throw;
                }
                // Otherwise the exception message is wrapped in an error-status ServiceReturn,
                // which is handed to RethrowServiceException together with the exception.
                ServiceReturn serviceReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
                RethrowServiceException(ex, serviceReturn);
                // This throw is reached only if RethrowServiceException returns instead of
                // throwing. It rethrows the original exception, so the method never falls out of
                // the catch without either a value or an exception.
                throw;
            }
        }

        /// <summary>
        /// Older overload that already takes the location as an enum. It forwards to the V7 method
        /// with null customerId, clusterId and vmSystemId and adds nothing else.
        /// </summary>
        public ServiceReturn<string> ItemLevelRestoreOpenVirtualDisk(string sessionToken, BackupLocation restoreFromLocation, string restoreAdditionalInformation, string path, DateTime timestamp, string password, string directory, bool encrypted, HostType hostType)
        {
            return ItemLevelRestoreOpenVirtualDiskV7(sessionToken, restoreFromLocation, restoreAdditionalInformation, path, timestamp, password, directory, encrypted, hostType, null, null, null);
        }

        /// <summary>
        /// Opens one virtual disk from a backup on the sub-agent and returns the identifier the
        /// sub-agent reports for it. This is the one disk-level call in this region that rebuilds
        /// its result instead of returning the sub-agent's ServiceReturn directly.
        /// </summary>
        public ServiceReturn<string> ItemLevelRestoreOpenVirtualDiskV7(string sessionToken, BackupLocation restoreFromLocation, string restoreAdditionalInformation, string path, DateTime timestamp, string password, string directory, bool encrypted, HostType hostType, string customerId, string clusterId, string vmSystemId)
        {
            try
            {
                ServiceReturn res = default;
                // Receives the opened disk identifier, which the sub-agent writes through an out
                // parameter inside the delegate.
                string backupAgentOpenedVirtualDiskId = default;
                CallSubAgentService<IBackupAgentItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
	                // The directory argument sits between password and encrypted here. It is
	                // forwarded unchanged, as are the host type and the three identifiers, which
	                // may be null.
	                res = serviceProxy.ItemLevelRestoreOpenVirtualDiskV7(sessionToken, restoreFromLocation, restoreAdditionalInformation, path, timestamp, password, directory, encrypted, out backupAgentOpenedVirtualDiskId, hostType, customerId, clusterId, vmSystemId);
                }, "ItemLevelRestoreOpenVirtualDisk");
                // A new generic result is built here because the identifier has to travel in
                // ReturnedValue, which res cannot carry. SetError copies the sub-agent's status
                // and error details into the new result.
                ServiceReturn<string> result = default(ServiceReturn<string>);
                result.SetError(res);
                // The identifier is attached only when the status is Success. On a failed open
                // this method does not assign ReturnedValue, so callers must check ReturnStatus
                // before using it.
                if (result.ReturnStatus == ReturnStatus.Success)
                {
                    result.ReturnedValue = backupAgentOpenedVirtualDiskId;
                }
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is the same as in the listing method, keyed on the open-disk
	            // resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_RESTORE_OPEN_VHD_FULL");
	            string resourceName = "STR_ERROR_RESTORE_OPEN_VHD_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn serviceReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, serviceReturn);
	            throw;
            }
        }

        /// <summary>
        /// Sends the session token and disk id to the sub-agent's close call and returns the
        /// sub-agent's ServiceReturn directly.
        /// </summary>
        public ServiceReturn ItemLevelRestoreCloseVirtualDisk(string sessionToken, string virtualDiskId)
        {
            try
            {
                ServiceReturn res = default;
                // The sub-agent reports a closed flag through this out local. The caller sees only
                // the status in res.
                bool backupAgentIsClosed = default;
                CallSubAgentService<IBackupAgentItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
	                res = serviceProxy.ItemLevelRestoreCloseVirtualDisk(sessionToken, virtualDiskId, out backupAgentIsClosed);
                }, "ItemLevelRestoreCloseVirtualDisk");
                return res;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the close-disk resource string, and the message is
	            // looked up in _MachineStrings.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_RESTORE_CLOSE_VHD_FULL");
	            string resourceName = "STR_ERROR_RESTORE_CLOSE_VHD_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn serviceReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, serviceReturn);
	            throw;
            }
        }

        /// <summary>
        /// Asks the sub-agent for the valid partitions on the given disk. res is returned as the
        /// method result.
        /// </summary>
        public ServiceReturn<List<PartitionInfo>> ItemLevelRestoreListValidPartitions(string sessionToken, string virtualDiskId)
        {
            try
            {
                ServiceReturn res = default;
                // The partition list written by the sub-agent lands in this captured local once
                // the delegate has run.
                List<PartitionInfo> backupAgentPartitions = default;
                CallSubAgentService<IBackupAgentItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
	                res = serviceProxy.ItemLevelRestoreListValidPartitions(sessionToken, virtualDiskId, out backupAgentPartitions);
                }, "ItemLevelRestoreListValidPartitions");
                return res;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the list-partitions resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_RESTORE_LIST_PARTITIONS_FULL");
	            string resourceName = "STR_ERROR_RESTORE_LIST_PARTITIONS_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn serviceReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, serviceReturn);
	            throw;
            }
        }

        /// <summary>
        /// partitionNumber is forwarded untouched. This method does no range or sign check, so
        /// whatever integer the caller passes reaches the sub-agent as given.
        /// </summary>
        public ServiceReturn<FileLevelRestoreOpenPartitionResult> ItemLevelRestoreOpenPartition(string sessionToken, string virtualDiskId, int partitionNumber)
        {
            try
            {
                ServiceReturn res = default;
                // Despite its name, this local holds a FileLevelRestoreOpenPartitionResult written
                // through the out parameter, not a boolean.
                FileLevelRestoreOpenPartitionResult backupAgentIsOpened = default;
                CallSubAgentService<IBackupAgentItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
	                // The disk id and partition number are the only inputs besides the session
	                // token. The sub-agent's status is kept in res.
	                res = serviceProxy.ItemLevelRestoreOpenPartition(sessionToken, virtualDiskId, partitionNumber, out backupAgentIsOpened);
                }, "ItemLevelRestoreOpenPartition");
                return res;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the open-partition resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_RESTORE_OPEN_PARTITIONS_FULL");
	            string resourceName = "STR_ERROR_RESTORE_OPEN_PARTITIONS_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn serviceReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, serviceReturn);
	            throw;
            }
        }

        /// <summary>
        /// Closing a partition takes the same disk id and partition number as opening it. The
        /// sub-agent's ServiceReturn is returned as is.
        /// </summary>
        public ServiceReturn ItemLevelRestoreClosePartition(string sessionToken, string virtualDiskId, int partitionNumber)
        {
            try
            {
                ServiceReturn res = default;
                // The closed flag from the sub-agent is written here through the out parameter.
                bool backupAgentIsClosed = default;
                CallSubAgentService<IBackupAgentItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
	                res = serviceProxy.ItemLevelRestoreClosePartition(sessionToken, virtualDiskId, partitionNumber, out backupAgentIsClosed);
                }, "ItemLevelRestoreClosePartition");
                return res;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the close-partition resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_RESTORE_CLOSE_PARTITIONS_FULL");
	            string resourceName = "STR_ERROR_RESTORE_CLOSE_PARTITIONS_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn serviceReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, serviceReturn);
	            throw;
            }
        }

        /// <summary>
        /// Starts a file listing of directoryPath on the given disk through the sub-agent. The
        /// sub-agent replies with a status and a success flag, and this method returns a
        /// status-only result.
        /// </summary>
        public ServiceReturn ItemLevelRestoreListFilesAsync(string sessionToken, string virtualDiskId, string directoryPath)
        {
            try
            {
                ServiceReturn res = default;
                bool backupAgentSuccess = default;
                CallSubAgentService<IBackupAgentItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
	                // directoryPath is passed through verbatim. No normalisation or empty check
	                // happens in this method.
	                res = serviceProxy.ItemLevelRestoreListFilesAsync(sessionToken, virtualDiskId, directoryPath, out backupAgentSuccess);
                }, "ItemLevelRestoreListFilesAsync");
                // The sub-agent status is copied through SetError into a
                // ServiceReturn<FileLevelRestoreDirectoryResult>, and that wrapper is returned
                // through the non-generic return type. Its ReturnedValue is never assigned here.
                ServiceReturn<FileLevelRestoreDirectoryResult> result = default(ServiceReturn<FileLevelRestoreDirectoryResult>);
                result.SetError(res);
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the list-files resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_RESTORE_LIST_FILES_FULL");
	            string resourceName = "STR_ERROR_RESTORE_LIST_FILES_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn serviceReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, serviceReturn);
	            throw;
            }
        }

        /// <summary>
        /// Works the same way as ItemLevelRestoreListFilesAsync, but calls the sub-agent's
        /// directory listing. Only the proxy method, the operation name and the resource key
        /// differ.
        /// </summary>
        public ServiceReturn ItemLevelRestoreListDirectoriesAsync(string sessionToken, string virtualDiskId, string directoryPath)
        {
            try
            {
                ServiceReturn res = default;
                bool backupAgentSuccess = default;
                CallSubAgentService<IBackupAgentItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
	                res = serviceProxy.ItemLevelRestoreListDirectoriesAsync(sessionToken, virtualDiskId, directoryPath, out backupAgentSuccess);
                }, "ItemLevelRestoreListDirectoriesAsync");
                // The reply again goes into a ServiceReturn<FileLevelRestoreDirectoryResult>
                // holding only the status and error details copied by SetError.
                ServiceReturn<FileLevelRestoreDirectoryResult> result = default(ServiceReturn<FileLevelRestoreDirectoryResult>);
                result.SetError(res);
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the list-directories resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_RESTORE_LIST_DIRS_FULL");
	            string resourceName = "STR_ERROR_RESTORE_LIST_DIRS_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn serviceReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, serviceReturn);
	            throw;
            }
        }

        /// <summary>
        /// Ends the restore operation for the given disk id on the sub-agent and returns the
        /// sub-agent's ServiceReturn directly.
        /// </summary>
        public ServiceReturn ItemLevelRestoreEndOperation(string sessionToken, string virtualDiskId)
        {
            try
            {
                ServiceReturn res = default;
                // The sub-agent's success flag is written here. The outcome the caller sees is the
                // status in res.
                bool backupAgentSuccess = default;
                CallSubAgentService<IBackupAgentItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
	                res = serviceProxy.ItemLevelRestoreEndOperation(sessionToken, virtualDiskId, out backupAgentSuccess);
                }, "ItemLevelRestoreEndOperation");
                return res;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the end-operation resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_RESTORE_END_OPERATION_FULL");
	            string resourceName = "STR_ERROR_RESTORE_END_OPERATION_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn serviceReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, serviceReturn);
	            throw;
            }
        }

        /// <summary>
        /// Fetches item-level restore results for the given disk id from the sub-agent and returns
        /// the sub-agent's ServiceReturn directly.
        /// </summary>
        public ServiceReturn ItemLevelRestoreGetResults(string sessionToken, string virtualDiskId)
        {
            try
            {
                ServiceReturn res = default;
                // Receives the FileLevelRestoreResult that the sub-agent writes through its out
                // parameter.
                FileLevelRestoreResult backupAgentIlrRes = default;
                CallSubAgentService<IBackupAgentItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
	                res = serviceProxy.ItemLevelRestoreGetResults(sessionToken, virtualDiskId, out backupAgentIlrRes);
                }, "ItemLevelRestoreGetResults");
                return res;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the get-results resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_RESTORE_GET_ILR_RESULTS_FULL");
	            string resourceName = "STR_ERROR_RESTORE_GET_ILR_RESULTS_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn serviceReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, serviceReturn);
	            throw;
            }
        }

        /// <summary>
        /// This is the only item-level restore call here without a session token. It sends the disk
        /// id, the ruleset, the destination and the UNC domain, user name and password to the
        /// sub-agent exactly as received.
        /// </summary>
        public ServiceReturn ItemLevelRestoreExtractRuleset(string virtualDiskId, SortedList<string, bool> ruleset, string dest, string uncDomain, string uncUsername, string uncPassword)
        {
            try
            {
                ServiceReturn res = default;
                bool backupAgentSuccess = default;
                CallSubAgentService<IBackupAgentItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
	                // The ruleset is forwarded as the caller built it. This method neither reads
	                // nor changes its entries, and it does not check dest or the credentials.
	                res = serviceProxy.ItemLevelRestoreExtractRuleset(virtualDiskId, ruleset, dest, uncDomain, uncUsername, uncPassword, out backupAgentSuccess);
                }, "ItemLevelRestoreExtractRuleset");
                return res;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // Unlike the other methods in this region, the message here comes from
	            // _ReturnStrings rather than _MachineStrings. The resource key still travels
	            // alongside it to the contract helper.
	            string errorMessage = _ReturnStrings.GetString("STR_ERROR_RESTORE_EXTRACT_RULESET_FAILED");
	            string resourceName = "STR_ERROR_RESTORE_EXTRACT_RULESET_FAILED";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn serviceReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, serviceReturn);
	            throw;
            }
        }
        #endregion

        #region Exchange level restore

        /// <summary>
        /// Exchange methods differ from the disk methods in two ways. Their reply local starts as a
        /// success value before the proxy call, and they call CallSubAgentService without an
        /// operation name.
        /// </summary>
        public ServiceReturn<List<BackupAgentInfo>> ExchangeItemLevelRestoreRequestPreviewItems(string sessionToken, string n, Guid exchangeSessionToken)
        {
            try
            {
                ServiceReturn serviceReturn = default(ServiceReturn);
                // SetOperationSuccess returns the updated value, which is assigned back. If the
                // delegate does not run, the result built below reports success.
                serviceReturn = serviceReturn.SetOperationSuccess();
                bool subAgentSuccess = default(bool);
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    // n and the exchange session Guid are forwarded as given. The sub-agent's
                    // success flag goes into subAgentSuccess, and its status replaces the initial
                    // success value.
                    serviceReturn = serviceProxy.ExchangeItemLevelRestoreRequestPreviewItems(sessionToken, n, out subAgentSuccess, exchangeSessionToken);
                });
                // SetError copies the status and error details. ReturnedValue is then set to null
                // and replaced by a new empty list only when the status is Success. Example: a
                // Success reply yields an empty list, while an Error reply yields null.
                ServiceReturn<List<BackupAgentInfo>> result = default(ServiceReturn<List<BackupAgentInfo>>);
                result.SetError(serviceReturn);
                result.ReturnedValue = null;
                if (result.ReturnStatus == ReturnStatus.Success)
                {
                    result.ReturnedValue = new List<BackupAgentInfo>();
                }
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the preview-items resource string and otherwise
	            // matches the disk methods.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_REQUEST_PREVIEW_ITEMS_FULL");
	            string resourceName = "STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_REQUEST_PREVIEW_ITEMS_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }

        /// <summary>
        /// Same shape as the preview request, but it passes nodeId to the sub-agent's tree sub-node
        /// request.
        /// </summary>
        public ServiceReturn<List<BackupAgentInfo>> ExchangeItemLevelRestoreRequestTreeSubNodes(string sessionToken, string nodeId, Guid exchangeSessionToken)
        {
            try
            {
                ServiceReturn serviceReturn = default(ServiceReturn);
                serviceReturn = serviceReturn.SetOperationSuccess();
                bool subAgentSuccess = default(bool);
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    serviceReturn = serviceProxy.ExchangeItemLevelRestoreRequestTreeSubNodes(sessionToken, nodeId, out subAgentSuccess, exchangeSessionToken);
                });
                // As in the preview request, the caller gets null on failure and a new empty list
                // on success.
                ServiceReturn<List<BackupAgentInfo>> result = default(ServiceReturn<List<BackupAgentInfo>>);
                result.SetError(serviceReturn);
                result.ReturnedValue = null;
                if (result.ReturnStatus == ReturnStatus.Success)
                {
                    result.ReturnedValue = new List<BackupAgentInfo>();
                }
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the tree sub-nodes resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_REQUEST_TREE_SUBNODES_FULL");
	            string resourceName = "STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_REQUEST_TREE_SUBNODES_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }

        /// <summary>
        /// max and lastAcknowledgement are forwarded as given. This method does not check that max
        /// is positive or that the acknowledgement moves forward.
        /// </summary>
        public ServiceReturn<List<BackupAgentInfo>> ExchangeItemLevelRestoreRetrieveTreeNodes(string sessionToken, int max, long lastAcknowledgement, Guid exchangeSessionToken)
        {
            try
            {
                ServiceReturn serviceReturn = default(ServiceReturn);
                serviceReturn = serviceReturn.SetOperationSuccess();
                // The sub-agent writes a new acknowledgement value and a list of ExchangeTreeNode
                // objects through the two out parameters into these captured locals.
                long subAgentNewAcknowledgement = default(long);
                List<ExchangeTreeNode> subAgentExchangeTreeNodeList = default(List<ExchangeTreeNode>);
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    serviceReturn = serviceProxy.ExchangeItemLevelRestoreRetrieveTreeNodes(sessionToken, max, lastAcknowledgement, out subAgentNewAcknowledgement, out subAgentExchangeTreeNodeList, exchangeSessionToken);
                });
                // The result is built the same way as in the two request methods above, with null
                // on failure and a new empty list on success.
                ServiceReturn<List<BackupAgentInfo>> result = default(ServiceReturn<List<BackupAgentInfo>>);
                result.SetError(serviceReturn);
                result.ReturnedValue = null;
                if (result.ReturnStatus == ReturnStatus.Success)
                {
                    result.ReturnedValue = new List<BackupAgentInfo>();
                }
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the retrieve-tree-nodes resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_RETRIEVE_TREE_NODES_FULL");
	            string resourceName = "STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_RETRIEVE_TREE_NODES_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }

        /// <summary>
        /// Sends a path and the exchange session Guid to the sub-agent's extraction call.
        /// </summary>
        public ServiceReturn<BackupAgentInfo> ExchangeItemLevelRestoreExtract(string sessionToken, string path, Guid exchangeSessionToken)
        {
            try
            {
                ServiceReturn serviceReturn = default(ServiceReturn);
                serviceReturn = serviceReturn.SetOperationSuccess();
                bool subAgentSuccess = default(bool);
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    serviceReturn = serviceProxy.ExchangeItemLevelRestoreExtract(sessionToken, path, out subAgentSuccess, exchangeSessionToken);
                });
                // ReturnedValue is set to null whatever the status is. Only the status and error
                // details copied by SetError reach the caller.
                ServiceReturn<BackupAgentInfo> result = default(ServiceReturn<BackupAgentInfo>);
                result.SetError(serviceReturn);
                result.ReturnedValue = null;
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the extract resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_EXTRACT_FULL");
	            string resourceName = "STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_EXTRACT_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }

        /// <summary>
        /// The ExchangeItemID is forwarded unchanged. The sub-agent writes the email into
        /// subAgentExchangeEmail through its out parameter.
        /// </summary>
        public ServiceReturn<BackupAgentInfo> ExchangeItemLevelRestoreGetFullEmail(string sessionToken, ExchangeItemID e, Guid exchangeSessionToken)
        {
            try
            {
                ServiceReturn serviceReturn = default(ServiceReturn);
                serviceReturn = serviceReturn.SetOperationSuccess();
                ExchangeEmail subAgentExchangeEmail = default(ExchangeEmail);
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    serviceReturn = serviceProxy.ExchangeItemLevelRestoreGetFullEmail(sessionToken, e, out subAgentExchangeEmail, exchangeSessionToken);
                });
                // As with the extraction call, the caller receives the copied status and a null
                // ReturnedValue.
                ServiceReturn<BackupAgentInfo> result = default(ServiceReturn<BackupAgentInfo>);
                result.SetError(serviceReturn);
                result.ReturnedValue = null;
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the full-email resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_FULL_EMAIL_FULL");
	            string resourceName = "STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_FULL_EMAIL_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }

        /// <summary>
        /// Takes only the session token and the exchange session Guid. The sub-agent writes an
        /// ExchangeExtractionProgress through its out parameter.
        /// </summary>
        public ServiceReturn<BackupAgentInfo> ExchangeItemLevelRestoreGetExtractionProgress(string sessionToken, Guid exchangeSessionToken)
        {
            try
            {
                ServiceReturn serviceReturn = default(ServiceReturn);
                serviceReturn = serviceReturn.SetOperationSuccess();
                ExchangeExtractionProgress subAgentExchangeExtractionProgress = default(ExchangeExtractionProgress);
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    serviceReturn = serviceProxy.ExchangeItemLevelRestoreGetExtractionProgress(sessionToken, out subAgentExchangeExtractionProgress, exchangeSessionToken);
                });
                // The result carries only the status and error details from SetError, with
                // ReturnedValue null.
                ServiceReturn<BackupAgentInfo> result = default(ServiceReturn<BackupAgentInfo>);
                result.SetError(serviceReturn);
                result.ReturnedValue = null;
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the extraction-progress resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_GET_EXTRACTION_PROGRESS_FULL");
	            string resourceName = "STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_GET_EXTRACTION_PROGRESS_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }

        /// <summary>
        /// Sends a cancel request for the Exchange extraction to the sub-agent, identified by the
        /// session token and the exchange session Guid.
        /// </summary>
        public ServiceReturn<BackupAgentInfo> ExchangeItemLevelRestoreCancelExtraction(string sessionToken, Guid exchangeSessionToken)
        {
            try
            {
                ServiceReturn serviceReturn = default(ServiceReturn);
                serviceReturn = serviceReturn.SetOperationSuccess();
                bool subAgentSuccess = default(bool);
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    serviceReturn = serviceProxy.ExchangeItemLevelRestoreCancelExtraction(sessionToken, out subAgentSuccess, exchangeSessionToken);
                });
                // The caller receives the copied status and a null ReturnedValue.
                ServiceReturn<BackupAgentInfo> result = default(ServiceReturn<BackupAgentInfo>);
                result.SetError(serviceReturn);
                result.ReturnedValue = null;
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the cancel-extraction resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_CANCEL_EXTRACTION_FULL");
	            string resourceName = "STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_CANCEL_EXTRACTION_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }

        /// <summary>
        /// Older overload that fixes backupLocation to BackupLocation.RealLocation. It passes
        /// customerId and clusterId through to V7 unchanged.
        /// </summary>
        public ServiceReturn<BackupAgentInfo> ExchangeItemLevelRestoreInitializeStream(string sessionToken, string restoreAdditionalInformation, string vmSystemGuid, string backupDrivePath, DateTime timestamp, string edbLocation, bool encrypted, string password, HostType hostType, string customerId, string clusterId)
        {
            return ExchangeItemLevelRestoreInitializeStreamV7(sessionToken, restoreAdditionalInformation, vmSystemGuid, backupDrivePath, timestamp, edbLocation, encrypted, password, hostType, BackupLocation.RealLocation, customerId, clusterId);
        }

        /// <summary>
        /// Sets up an Exchange restore stream on the sub-agent from a backup of the given VM system
        /// and EDB location, and returns the Guid the sub-agent produces for it.
        /// </summary>
        public ServiceReturn<BackupAgentInfo> ExchangeItemLevelRestoreInitializeStreamV7(string sessionToken, string restoreAdditionalInformation, string vmSystemGuid, string backupDrivePath, DateTime timestamp, string edbLocation, bool encrypted, string password, HostType hostType, BackupLocation backupLocation, string customerId, string clusterId)
        {
            try
            {
                // token is written by the sub-agent through the final out argument inside the
                // delegate.
                Guid token = default(Guid);
                ServiceReturn serviceReturn = default(ServiceReturn);
                serviceReturn = serviceReturn.SetOperationSuccess();
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    // Every input, including the password and the encrypted flag, goes to the
                    // sub-agent unchanged. This method does no validation of its own.
                    serviceReturn = serviceProxy.ExchangeItemLevelRestoreInitializeStreamV7(sessionToken, restoreAdditionalInformation, vmSystemGuid, backupDrivePath, timestamp, edbLocation, encrypted, password, hostType, backupLocation, customerId, clusterId, out token);
                });
                ServiceReturn<BackupAgentInfo> result = default(ServiceReturn<BackupAgentInfo>);
                result.SetError(serviceReturn);
                // The Guid is copied to ExchangeBackupToken whatever the status. The out argument
                // is assigned whenever the proxy call returns normally, so on a failure status the
                // token holds whatever the sub-agent wrote.
                result.ExchangeBackupToken = token;
                result.ReturnedValue = null;
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the initialize-stream resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_INITIALIZE_STREAM_FULL");
	            string resourceName = "STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_INITIALIZE_STREAM_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }

        /// <summary>
        /// Reset takes only the session token, without an exchange session Guid, and returns the
        /// copied status with a null ReturnedValue.
        /// </summary>
        public ServiceReturn<BackupAgentInfo> ExchangeItemLevelRestoreReset(string sessionToken)
        {
            try
            {
                ServiceReturn serviceReturn = default(ServiceReturn);
                serviceReturn = serviceReturn.SetOperationSuccess();
                bool subAgentSuccess = default(bool);
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    serviceReturn = serviceProxy.ExchangeItemLevelRestoreReset(sessionToken, out subAgentSuccess);
                });
                ServiceReturn<BackupAgentInfo> result = default(ServiceReturn<BackupAgentInfo>);
                result.SetError(serviceReturn);
                result.ReturnedValue = null;
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the reset resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_RESET_FULL");
	            string resourceName = "STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_RESET_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }

        /// <summary>
        /// Dispose follows the same shape as Reset, sending only the session token to the
        /// sub-agent.
        /// </summary>
        public ServiceReturn<BackupAgentInfo> ExchangeItemLevelRestoreDispose(string sessionToken)
        {
            try
            {
                ServiceReturn serviceReturn = default(ServiceReturn);
                serviceReturn = serviceReturn.SetOperationSuccess();
                bool subAgentSuccess = default(bool);
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    serviceReturn = serviceProxy.ExchangeItemLevelRestoreDispose(sessionToken, out subAgentSuccess);
                });
                ServiceReturn<BackupAgentInfo> result = default(ServiceReturn<BackupAgentInfo>);
                result.SetError(serviceReturn);
                result.ReturnedValue = null;
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the dispose resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_DISPOSE_FULL");
	            string resourceName = "STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_DISPOSE_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }

        /// <summary>
        /// Requests the sub-folders of nodeId from the sub-agent. In this call the exchange Guid
        /// comes before the out list of ExchangeTreeNode objects, which differs from the order in
        /// the other tree calls.
        /// </summary>
        public ServiceReturn<BackupAgentInfo> GetExchangeSubfolders(string sessionToken, string nodeId, Guid exchangeSessionToken)
        {
            try
            {
                List<ExchangeTreeNode> subAgentExchangeTreeNodeList = default(List<ExchangeTreeNode>);
                ServiceReturn serviceReturn = default(ServiceReturn);
                serviceReturn = serviceReturn.SetOperationSuccess();
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    serviceReturn = serviceProxy.GetExchangeSubfolders(sessionToken, nodeId, exchangeSessionToken, out subAgentExchangeTreeNodeList);
                });
                // The caller receives the copied status and a null ReturnedValue.
                ServiceReturn<BackupAgentInfo> result = default(ServiceReturn<BackupAgentInfo>);
                result.SetError(serviceReturn);
                result.ReturnedValue = null;
                return result;
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path uses a resource key whose name does not follow the Exchange
	            // pattern used in the other methods in this region.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_GET_CHILDREN_FOR_NODE_FULL");
	            string resourceName = "STR_ERROR_GET_CHILDREN_FOR_NODE_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }

        /// <summary>
        /// Reads the current mailbox count from the sub-agent's
        /// ExchangeItemLevelRestoreGetCurrentMailboxCount call.
        /// </summary>
        public ServiceReturn<BackupAgentInfo> ExchangeGetCurrentMailboxCount(string sessionToken, Guid exchangeSessionToken)
        {
            try
            {
                ServiceReturn serviceReturn = default(ServiceReturn);
                serviceReturn = serviceReturn.SetOperationSuccess();
                // The count written by the sub-agent through the out parameter lands in this
                // captured local.
                int subAgentCurrentMailboxCount = default(int);
                CallSubAgentService<IBackupAgentExchangeItemLevelRestore>(delegate (IBackupAgentService serviceProxy)
                {
                    serviceReturn = serviceProxy.ExchangeItemLevelRestoreGetCurrentMailboxCount(sessionToken, exchangeSessionToken, out subAgentCurrentMailboxCount);
                });
                // Only ReturnStatus is copied into a new result. Unlike the methods above,
                // SetError is not used here, so any error details in the sub-agent reply are not
                // carried into what this method returns.
                return new ServiceReturn<BackupAgentInfo> { ReturnStatus = serviceReturn.ReturnStatus };
            }
            catch (ProxyCommunicationFailureException)
            {
                throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The error path is keyed on the mailbox-count resource string.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_GET_CURRENT_MAILBOX_COUNT_FULL");
	            string resourceName = "STR_ERROR_EXCHANGE_ITEM_LEVEL_RESTORE_GET_CURRENT_MAILBOX_COUNT_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }
        #endregion

        #region Connection

        /// <summary>
        /// Tests the connection to the backup sub-agent and, on success, refreshes the stored
        /// authentication token. A failed test leaves the configuration untouched.
        /// </summary>
        public ServiceReturn<BackupAgentTestConnectionResult> TestConnection()
        {
            try
            {
	            ServiceReturn<BackupAgentTestConnectionResult> serviceReturn = default(ServiceReturn<BackupAgentTestConnectionResult>);
	            serviceReturn = serviceReturn.SetOperationSuccess();
	            // The backup agent settings are read before the call. The same object is changed
	            // and written back below only when the test succeeds.
	            Contracts.Data.Config.BackupAgent backupAgent = ConfigurationManager.Configuration.BackupAgent;
	            ServiceReturn<BackupAgentTestConnectionResult> testResult = default(ServiceReturn<BackupAgentTestConnectionResult>);
	            // No session token is sent for this call. The operation is named TestConnection,
	            // and the proxy's typed reply is kept in testResult.
	            CallSubAgentService<IBackupAgentConnectivity>(delegate (IBackupAgentService proxy)
	            {
		            testResult = proxy.TestConnection();
	            }, "TestConnection");
	            // Only a Success status touches the configuration. Any other status returns
	            // testResult as received and leaves the stored token as it was.
	            if (testResult.ReturnStatus == ReturnStatus.Success)
	            {
		            // The token is kept only when a ReturnedValue exists and its result code is
		            // nonzero. Example: a Success reply with code 0, or with no ReturnedValue,
		            // clears the stored token to an empty string, while any other code stores the
		            // returned token.
		            if (testResult.ReturnedValue != null && testResult.ReturnedValue.BackupAgentTestConnectionResult != 0)
		            {
			            backupAgent.AuthenticationToken = testResult.ReturnedValue.AuthenticationToken;
		            }
		            else
		            {
			            backupAgent.AuthenticationToken = "";
		            }
		            // The changed settings object is assigned back through the Configuration
		            // property, so the new token goes through the configuration setter.
		            ConfigurationManager.Configuration.BackupAgent = backupAgent;
		            return testResult;
	            }
	            return testResult;
            }
            catch (AgentVersionMismatchException)
            {
	            // A version mismatch is rethrown unchanged. Because this catch comes before the
	            // general one, the mismatch skips the contract helper and RethrowServiceException
	            // and reaches the caller as its own exception type.
	            throw;
            }
            catch (ProxyCommunicationFailureException)
            {
	            // As in the other methods, a transport failure becomes an
	            // AgentUnavailableException naming the backup agent machine.
	            throw new AgentUnavailableException(GetBackupAgentEndpointConfiguration().Machine, AgentNames.BackupAgentFullName, _ReturnStrings.GetString("STR_BACKUP_AGENT_UNAVAILABLE"));
            }
            catch (Exception ex)
            {
	            // The resource key is used exactly as spelled on both lines. The text lookup and
	            // the key passed to the helper must match.
	            string errorMessage = _MachineStrings.GetString("STR_ERROR_BACKUP_AGNET_TEST_CONNECTION_FULL");
	            string resourceName = "STR_ERROR_BACKUP_AGNET_TEST_CONNECTION_FULL";
	            if (ErrorContractExceptionHelper.HandleContractException(ex, errorMessage, resourceName))
	            {
		            throw;
	            }
	            ServiceReturn errorReturn = ServiceReturn.CreateInstance(ex.Message, ReturnStatus.Error);
	            RethrowServiceException(ex, errorReturn);
	            throw;
            }
        }
        #endregion
    }
}
