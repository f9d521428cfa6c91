/*
 * Answers instructions from a remote management connection. The constructor subscribes one handler
 * to each instruction event raised by the SDK provider's SocketClient. A typical handler works in
 * three steps. It decrypts any secrets that arrive encrypted and maps the incoming DTO to the
 * agent's own types. It then calls CmcClientProvider.UIFunctions, the config, licensing or
 * result-store singletons to do the work. Finally it answers through SocketReplies, wrapped in
 * InvokeSDKCall and logged by LogCMCResult. Most handlers catch every exception and send a generic
 * failure reply through ReplyWithFailure, so the remote side still gets an answer.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud.Sockets;
using Lannoto.PhysicalBackup.Contracts.Data.ConnectionStatus;
using Lannoto.PhysicalBackup.Contracts.Data.LocationManagement;
using Lannoto.PhysicalBackup.Contracts.Exceptions;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.CmcClient.Common;
using Lannoto.PhysicalBackup.Providers.CmcClient.Helpers;
using Lannoto.PhysicalBackup.Providers.CmcClient.Mappers;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.Licensing;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PhysicalServerApi;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiskResult = Lannoto.WindowsAgent.Providers.Common.Contracts.Data.DiskResult;
using ResultType = Lannoto.WindowsAgent.Providers.Common.Contracts.Data.ResultType;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Sockets
{
    /// <summary>
    /// Inherits the logger and physicalServerSdkProvider fields from BaseApi, along with
    /// InvokeSDKCall, LogCMCResult and Unregister. Every reply in this class goes through that
    /// provider's SocketReplies.
    /// </summary>
    public class SocketEvents : BaseApi, ISocketEvents
    {
        /// <summary>
        /// Being internal, instances are made only inside this assembly. The base constructor must
        /// have stored physicalServerSdkProvider before the subscriptions below read its
        /// SocketClient.
        /// </summary>
        internal SocketEvents(ITraceSource logProvider, IPhysicalServerSdkProvider physicalServerSdkProvider) : base(logProvider, physicalServerSdkProvider)
        {
            // From here on, each SocketClient event gets one handler from this class. The
            // handler's signature must match what the event passes, which is always an
            // InstructionContext plus any instruction payload.
            this.physicalServerSdkProvider.SocketClient.OnRetrieveVolumes += SocketClient_OnRetrieveVolumes;
            this.physicalServerSdkProvider.SocketClient.OnUnlinkFromCmc += SocketClient_OnUnlinkFromCmc;
            this.physicalServerSdkProvider.SocketClient.OnRetrieveBackupSettings += SocketClient_OnRetrieveBackupSettings;
            this.physicalServerSdkProvider.SocketClient.OnCreateDirectory += SocketClient_OnCreateDirectory;
            this.physicalServerSdkProvider.SocketClient.OnRetrieveDriveList += SocketClient_OnRetrieveDriveList;
            this.physicalServerSdkProvider.SocketClient.OnRetrieveDirectoryList += SocketClient_OnRetrieveDirectoryList;
            this.physicalServerSdkProvider.SocketClient.OnStartInstallation += SocketClient_OnStartInstallation;
            this.physicalServerSdkProvider.SocketClient.OnSetBackupEncryptionKey += SocketClient_OnSetBackupEncryptionKey;
            this.physicalServerSdkProvider.SocketClient.OnRetrieveMachineDetails += SocketClient_OnRetrieveMachineDetails;
            this.physicalServerSdkProvider.SocketClient.OnTestBackupLocationConnectivity += SocketClient_OnTestBackupLocationConnectivity;
            this.physicalServerSdkProvider.SocketClient.OnTestAosConnectivity += SocketClient_OnTestAosConnectivity;
            this.physicalServerSdkProvider.SocketClient.OnIsBackupEncryptionKeySet += SocketClient_OnIsBackupEncryptionKeySet;
            this.physicalServerSdkProvider.SocketClient.OnSetBackupSettings += SocketClient_OnSetBackupSettings;
            this.physicalServerSdkProvider.SocketClient.OnAbortJob += SocketClient_OnAbortJob;
            this.physicalServerSdkProvider.SocketClient.OnRetrieveJobErrorMessage += SocketClient_OnRetrieveJobErrorMessage;
            this.physicalServerSdkProvider.SocketClient.OnRetrieveOperationHistory += SocketClient_OnRetrieveOperationHistory;
            this.physicalServerSdkProvider.SocketClient.OnRetrieveErrorHistory += SocketClient_OnRetrieveErrorHistory;
            this.physicalServerSdkProvider.SocketClient.OnStartBackup += SocketClient_OnStartBackup;
            this.physicalServerSdkProvider.SocketClient.OnStartRestore += SocketClient_OnStartRestore;
            this.physicalServerSdkProvider.SocketClient.OnStartOffsiteCopy += SocketClient_OnStartOffsiteCopy;
            this.physicalServerSdkProvider.SocketClient.OnRetrieveRestorableServers += SocketClient_OnRetrieveRestorableServers;
            this.physicalServerSdkProvider.SocketClient.OnRetrieveRestorableVersions += SocketClient_OnRetrieveRestorableVersions;
            this.physicalServerSdkProvider.SocketClient.OnVerifyBackupEncryptionKeyForRestore += SocketClient_OnVerifyBackupEncryptionKeyForRestore;
            this.physicalServerSdkProvider.SocketClient.OnRetrieveBackedUpVolumes += SocketClient_OnRetrieveBackedUpVolumes;
            this.physicalServerSdkProvider.SocketClient.OnTestHypervisorConnectivity += SocketClient_OnTestHypervisorConnectivity;
            this.physicalServerSdkProvider.SocketClient.OnSetLicenseKey += SocketClient_OnSetLicenseKey;
            this.physicalServerSdkProvider.SocketClient.OnRequestStorageUsageUpdate += SocketClient_OnRequestStorageUsageUpdate;
            this.physicalServerSdkProvider.SocketClient.OnSetProtectedVolumes += SocketClient_OnSetProtectedVolumes;
        }

        /// <summary>
        /// AbortJob reports success as a bool. A false return produces a failure reply without any
        /// exception being thrown.
        /// </summary>
        public void SocketClient_OnAbortJob(InstructionContext instructionContext, string jobId)
        {
            try
            {
                if (CmcClientProvider.UIFunctions.AbortJob(jobId))
                {
                    // The success reply carries only the instruction context. The result of
                    // sending it is handed to LogCMCResult rather than checked here.
                    var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToAbortJob(instructionContext));
                    LogCMCResult(sdkResult);
                }
                else
                {
                    // Covers the case where the job could not be aborted, for example an unknown
                    // job id or a job that refused to stop, as far as AbortJob reports it.
                    ReplyWithFailure(instructionContext);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnAbortJob", ex);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Unlike most handlers, ordinary creation errors do not end in a failure reply. They go
        /// back as a normal CreateNewFolderResponse with a result code.
        /// </summary>
        public void SocketClient_OnCreateDirectory(InstructionContext instructionContext, PhysicalServerCreateDirectoryDetails physicalServerCreateDirectoryDetails)
        {
            try
            {
                // This default is what gets sent when CreateDirectory throws anything other than
                // DirectoryAlreadyExistsException.
                CreateNewFolderResult createDirectoryResult = CreateNewFolderResult.InvalidFolderName;
                // Both separator characters are checked. A parent already ending in either one is
                // left as is. On Windows, "D:\Backups" becomes "D:\Backups\", while "D:\Backups/"
                // stays unchanged.
                if (!physicalServerCreateDirectoryDetails.ParentDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                    !physicalServerCreateDirectoryDetails.ParentDirectory.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    // This changes the incoming DTO, so the CreateDirectory call below receives
                    // the parent with its trailing separator.
                    physicalServerCreateDirectoryDetails.ParentDirectory += Path.DirectorySeparatorChar.ToString();
                }

                // This combined path is used only for the response's NewFolderPath and for log
                // messages. The directory itself is created from the parent and name separately.
                // With parent "D:\Backups\" and name "New", it is "D:\Backups\New".
                string directoryName = Path.Combine(physicalServerCreateDirectoryDetails.ParentDirectory, physicalServerCreateDirectoryDetails.DirectoryName);

                try
                {
                    // Only a normal return counts as Success. Any exception leaves the result at
                    // its default or sets FolderAlreadyExists.
                    CmcClientProvider.UIFunctions.CreateDirectory(physicalServerCreateDirectoryDetails.ParentDirectory, physicalServerCreateDirectoryDetails.DirectoryName);
                    createDirectoryResult = CreateNewFolderResult.Success;
                }
                catch (DirectoryAlreadyExistsException)
                {
                    // A folder that already exists goes back as its own result code, so the remote
                    // side can tell it apart from a bad name.
                    createDirectoryResult = CreateNewFolderResult.FolderAlreadyExists;
                    // The path is passed through Utilities.MaskEveryTwoCharcters before it is
                    // logged.
                    logger.Warn($"Directory {Utilities.MaskEveryTwoCharcters(directoryName)} already exists.", this);
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to create directory {directoryName}. {ex.Message}", this);
                }

                // The response is sent for all three outcomes: Success, FolderAlreadyExists and
                // InvalidFolderName. Only exceptions thrown outside the inner try reach
                // ReplyWithFailure.
                CreateNewFolderResponse createNewFolderResponse = new CreateNewFolderResponse
                {
                    Result = createDirectoryResult,
                    NewFolderPath = directoryName
                };
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToCreateDirectory(instructionContext, createNewFolderResponse));
                LogCMCResult(sdkResult);
            }
            catch (System.Exception ex)
            {
                logger.Error("Error in OnCreateDirectory", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Reports whether backups are encrypted. Only a boolean is sent; the key itself never goes
        /// into the reply.
        /// </summary>
        public void SocketClient_OnIsBackupEncryptionKeySet(InstructionContext instructionContext)
        {
            try
            {
                // Reads the key from the currently loaded config and converts it to a plain string
                // with an explicit cast.
                string encryptionKey = (string)ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings().EncryptionKey;
                // A null key and an empty key both count as encryption not being set.
                bool encryptedBackups = !string.IsNullOrEmpty(encryptionKey);
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToIsBackupEncryptionKeySet(instructionContext, encryptedBackups));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnIsBackupEncryptionKeySet", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// The acknowledgement is sent only after the pending storage history entries have been
        /// pushed out.
        /// </summary>
        public void SocketClient_OnRequestStorageUsageUpdate(InstructionContext instructionContext)
        {
            try
            {
                // SendPendingStorageHistoryEntries signals failure by returning false. That is
                // turned into an exception so the shared catch sends the failure reply.
                if (!CmcClientProvider.GetInstance().Reporting.SendPendingStorageHistoryEntries())
                {
                    throw new Exception("Failed to send pending storage history entries.");
                }

                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToRequestStorageUsageUpdate(instructionContext));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRequestStorageUsageUpdate", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Lists the volumes saved in one backup version at a given backup location, so the remote
        /// side can pick what to restore.
        /// </summary>
        public void SocketClient_OnRetrieveBackedUpVolumes(InstructionContext instructionContext, PhysicalServerRetrieveBackedUpVolumesDetails physicalServerRetrieveBackedUpVolumesDetails)
        {
            try
            {
                CmcClientProvider cmcClientProvider = CmcClientProvider.GetInstance();
                // The location password arrives encrypted and is overwritten in place with its
                // decrypted value.
                physicalServerRetrieveBackedUpVolumesDetails.BackupLocation.Password = cmcClientProvider.DecryptString(physicalServerRetrieveBackedUpVolumesDetails.BackupLocation.Password);


                // The fallback applies only when Username is exactly null and the location type is
                // Network; an empty string does not trigger it. It then takes the domain, username
                // and password from the saved backup location, replacing the password just
                // decrypted.
                if (physicalServerRetrieveBackedUpVolumesDetails.BackupLocation.Username == null && physicalServerRetrieveBackedUpVolumesDetails.BackupLocation.BackupLocationType == WelleRix.Contracts.Dto.Enums.Common.BackupLocationType.Network)
                {
                    BackupSettings savedBackupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
                    physicalServerRetrieveBackedUpVolumesDetails.BackupLocation.Domain = savedBackupSettings.BackupLocationDetails.NetworkCredentials.Domain;
                    physicalServerRetrieveBackedUpVolumesDetails.BackupLocation.Username = savedBackupSettings.BackupLocationDetails.NetworkCredentials.Username;
                    // The saved password is an encrypted-string type, and the explicit cast turns
                    // it into the plain string the DTO holds.
                    physicalServerRetrieveBackedUpVolumesDetails.BackupLocation.Password = (string)savedBackupSettings.BackupLocationDetails.NetworkCredentials.Password;
                }

                PhysicalServerBackupVersion physicalServerBackupVersion = physicalServerRetrieveBackedUpVolumesDetails.BackupVersion;

                // The mapping runs after the credential fallback, so the mapped location carries
                // whichever credentials were settled on above.
                Contracts.Data.LocationDetails backupLocation = PhysicalServerBackupLocationMapper.ToLocationDetails(physicalServerRetrieveBackedUpVolumesDetails.BackupLocation);

                Contracts.Data.RestorableServerDetails physicalServerDetails =
                    PhysicalServerRestorableServerMapper.ToRestorableServerDetails(physicalServerRetrieveBackedUpVolumesDetails.PhysicalServer);

                // Guid.Parse throws a FormatException on a malformed realm id. The catch block
                // then answers with a failure reply.
                Guid realmId = Guid.Parse(physicalServerBackupVersion.RealmId);
                // The version's encryption key also arrives encrypted. It is decrypted before
                // being handed to GetDrivesAvailableForRestore, along with the IsEncrypted flag.
                string encryptionKey = cmcClientProvider.DecryptString(physicalServerBackupVersion.EncryptionKey);
                // The dictionary maps each disk to the saved volumes found on it for this realm
                // and version.
                Dictionary<DiskResult, List<Lannoto.WindowsAgent.Contracts.Data.SavedVolumeDetails>> disksResult =
                    CmcClientProvider.UIFunctions.GetDrivesAvailableForRestore(backupLocation, realmId, physicalServerBackupVersion.Version, physicalServerBackupVersion.IsEncrypted, encryptionKey);

                List<PhysicalServerRestorableDisk> physicalServerRestorableDiskList = new List<PhysicalServerRestorableDisk>();
                // The disk keys are dropped. The volume lists of all disks are mapped and appended
                // one after another into a single flat list, in the dictionary's enumeration
                // order.
                foreach (var diskResult in disksResult)
                {
                    physicalServerRestorableDiskList.AddRange(
                        PhysicalServerRestorableDiskMapper.ToPhysicalServerRestorableDiskList(diskResult.Value));
                }

                var sdkResult = InvokeSDKCall(() =>
                    physicalServerSdkProvider.SocketReplies.ReplyToRetrieveBackedUpVolumes(instructionContext, physicalServerRestorableDiskList));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveBackedUpVolumes", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Reads the current backup settings through UIFunctions and sends them in the remote DTO
        /// shape produced by PhysicalServerBackupSettingsMapper.
        /// </summary>
        public void SocketClient_OnRetrieveBackupSettings(InstructionContext instructionContext)
        {
            BackupSettings backupSettings;
            try
            {
                backupSettings = CmcClientProvider.UIFunctions.GetBackupSettings();

                var sdkResult = InvokeSDKCall(() =>
                    physicalServerSdkProvider.SocketReplies.ReplyToRetrieveBackupSettings(instructionContext, PhysicalServerBackupSettingsMapper.ToPhysicalServerBackupSettings(backupSettings)));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveBackupSettings", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }


        /// <summary>
        /// Lists the subdirectories of ParentDirectory. The IgnoreHiddenOrSystem flag from the
        /// request is passed straight through to ListDirectory.
        /// </summary>
        public void SocketClient_OnRetrieveDirectoryList(InstructionContext instructionContext, PhysicalServerRetrieveDirectoryListDetails physicalServerRetrieveDirectoryListDetails)
        {
            try
            {
                List<Contracts.Data.DirectoryDetails> directoryDetailsList =
                    CmcClientProvider.UIFunctions.ListDirectory(physicalServerRetrieveDirectoryListDetails.ParentDirectory, physicalServerRetrieveDirectoryListDetails.IgnoreHiddenOrSystem);
                var sdkResult = InvokeSDKCall(() =>
                    physicalServerSdkProvider.SocketReplies.ReplyToRetrieveDirectoryList(instructionContext, DirectoryListResponseMapper.ToDirectoryListResponse(directoryDetailsList)));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveDirectoryList", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Gets the local drives and wraps the mapped list in a DriveListResponse.
        /// </summary>
        public void SocketClient_OnRetrieveDriveList(InstructionContext instructionContext)
        {
            try
            {
                List<Contracts.Data.DriveInfo> driveList = CmcClientProvider.UIFunctions.GetDriveList();
                var driveListResponse = new DriveListResponse
                {
                    DriveList = DriveInfoMapper.ToBackupLocationBriefList(driveList)
                };
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToRetrieveDriveList(instructionContext, driveListResponse));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveDriveList", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Returns one page of error history. It filters the same result store as the operation
        /// history handler, but limits results to error and warning entries.
        /// </summary>
        public void SocketClient_OnRetrieveErrorHistory(InstructionContext instructionContext, PhysicalServerOperationHistoryFilter physicalServerOperationHistoryFilter)
        {
            // The incoming page number is treated as one-based and turned into a zero-based index.
            // Page 1 becomes 0 and page 3 becomes 2; a value of 0 is left at 0. This runs before
            // the try block and changes the caller's filter object.
            if (physicalServerOperationHistoryFilter.PageIndex > 0)
            {
                physicalServerOperationHistoryFilter.PageIndex--;
            }
            // Moves the upper date bound one day later. A ToDate at the start of some day D
            // becomes the start of D+1, so entries from day D itself fall before the bound. A null
            // ToDate stays null because of the ?. operator.
            physicalServerOperationHistoryFilter.ToDate = physicalServerOperationHistoryFilter.ToDate?.AddDays(1);
            try
            {
                ResultStoreProvider resultStore = ResultStoreProvider.GetInstance();
                // Limits results to the Error and Warning result types. The operation history
                // handler passes null in this position instead.
                List<WindowsAgent.Providers.Common.Contracts.Data.ResultType> onlyGetErrorAndWarning = new List<WindowsAgent.Providers.Common.Contracts.Data.ResultType>() { ResultType.Error, ResultType.Warning };
                // Uses ErrorOperationTypes from the filter, where the operation history handler
                // uses JobOperationTypes. Sorting, page size and the adjusted page index are
                // passed through as they are.
                Contracts.Data.OperationHistoryPaged operationHistoryPaged = resultStore.GetOperationHistory(JobOperationTypesMapper.ToJobOperationType(physicalServerOperationHistoryFilter.ErrorOperationTypes), physicalServerOperationHistoryFilter.FromDate, physicalServerOperationHistoryFilter.ToDate, onlyGetErrorAndWarning, ColumnSortingMapper.ToColumnSortingList(physicalServerOperationHistoryFilter.Sorting), physicalServerOperationHistoryFilter.PageSize, physicalServerOperationHistoryFilter.PageIndex);
                // TotalEntries is sent along with the page of entries so the remote side can work
                // out how many pages there are.
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToRetrieveErrorHistory(instructionContext, OperationHistoryMapper.ToErrorHistoryResult(operationHistoryPaged.OperationHistoryList, operationHistoryPaged.TotalEntries)));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveErrorHistory", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Looks up the stored result for one job id and sends it as a JobErrorNotificationBrief.
        /// </summary>
        public void SocketClient_OnRetrieveJobErrorMessage(InstructionContext instructionContext, string jobId)
        {
            try
            {
                ResultStoreProvider resultStore = ResultStoreProvider.GetInstance();
                WindowsAgent.Providers.Common.Contracts.Data.ResultEntry resultEntry = resultStore.GetResultEntryByJobId(jobId);
                JobErrorNotificationBrief jobErrorNotification = ResultEntryMapper.ToJobErrorNotificationBrief(resultEntry);
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToRetrieveJobErrorMessage(instructionContext, jobErrorNotification));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveJobErrorMessage", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// The OS version and machine name are read fresh from Utilities on every request.
        /// </summary>
        public void SocketClient_OnRetrieveMachineDetails(InstructionContext instructionContext)
        {
            PhysicalServerMachineDetails machineDetails;
            try
            {
                machineDetails = new PhysicalServerMachineDetails()
                {
                    OsVersion = Utilities.GetOsVersion(),
                    MachineName = Utilities.GetMachineName()
                };
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToRetrieveMachineDetails(instructionContext, machineDetails));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveMachineDetails", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Returns one page of operation history from the result store for the requested job
        /// operation types.
        /// </summary>
        public void SocketClient_OnRetrieveOperationHistory(InstructionContext instructionContext, PhysicalServerOperationHistoryFilter physicalServerOperationHistoryFilter)
        {
            // Same one-based to zero-based conversion as in the error history handler. For
            // example, page 2 becomes index 1.
            if (physicalServerOperationHistoryFilter.PageIndex > 0)
            {
                physicalServerOperationHistoryFilter.PageIndex--;
            }

            // Same one-day extension of ToDate as in the error history handler. A null ToDate
            // stays null.
            physicalServerOperationHistoryFilter.ToDate = physicalServerOperationHistoryFilter.ToDate?.AddDays(1);
            try
            {
                ResultStoreProvider resultStore = ResultStoreProvider.GetInstance();
                // Passes null for the result-type list, where the error history handler passes
                // Error and Warning.
                Contracts.Data.OperationHistoryPaged operationHistoryPaged = resultStore.GetOperationHistory(JobOperationTypesMapper.ToJobOperationType(physicalServerOperationHistoryFilter.JobOperationTypes), physicalServerOperationHistoryFilter.FromDate, physicalServerOperationHistoryFilter.ToDate, null, ColumnSortingMapper.ToColumnSortingList(physicalServerOperationHistoryFilter.Sorting), physicalServerOperationHistoryFilter.PageSize, physicalServerOperationHistoryFilter.PageIndex);
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToRetrieveOperationHistory(instructionContext, OperationHistoryMapper.ToOperationHistoryResults(operationHistoryPaged.OperationHistoryList, operationHistoryPaged.TotalEntries)));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveOperationHistory", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Lists the servers whose backups exist at the given location, filling in saved
        /// credentials when the request carries no username.
        /// </summary>
        public void SocketClient_OnRetrieveRestorableServers(InstructionContext instructionContext, PhysicalServerBackupLocation physicalServerBackupLocation)
        {
            try
            {
                CmcClientProvider cmcClientProvider = CmcClientProvider.GetInstance();
                // Decrypts the incoming password in place before any fallback. The fallback below
                // may then replace it.
                physicalServerBackupLocation.Password = cmcClientProvider.DecryptString(physicalServerBackupLocation.Password);

                // For a Network location with no username, the domain, username and password are
                // copied from the saved backup location credentials.
                if (physicalServerBackupLocation.Username == null && physicalServerBackupLocation.BackupLocationType == WelleRix.Contracts.Dto.Enums.Common.BackupLocationType.Network)
                {
                    BackupSettings savedBackupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
                    physicalServerBackupLocation.Domain = savedBackupSettings.BackupLocationDetails.NetworkCredentials.Domain;
                    physicalServerBackupLocation.Username = savedBackupSettings.BackupLocationDetails.NetworkCredentials.Username;
                    physicalServerBackupLocation.Password = (string)savedBackupSettings.BackupLocationDetails.NetworkCredentials.Password;
                }

                // For a Server location with no username, the saved offsite server details are
                // used instead. These supply the path (from ServerAddress), username, password,
                // transmit port and control port. The two blocks are mutually exclusive because
                // each one checks a different location type.
                if (physicalServerBackupLocation.Username == null && physicalServerBackupLocation.BackupLocationType == WelleRix.Contracts.Dto.Enums.Common.BackupLocationType.Server)
                {
                    BackupSettings savedBackupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
                    physicalServerBackupLocation.Path = savedBackupSettings.AosSettings.AosLocationDetails.ServerAddress;

                    physicalServerBackupLocation.Username = savedBackupSettings.AosSettings.AosLocationDetails.Username;
                    physicalServerBackupLocation.Password = (string)savedBackupSettings.AosSettings.AosLocationDetails.Password;
                    physicalServerBackupLocation.TransmitPort = savedBackupSettings.AosSettings.AosLocationDetails.TransmitPort;
                    physicalServerBackupLocation.ControlPort = savedBackupSettings.AosSettings.AosLocationDetails.ControlPort;
                }

                Contracts.Data.LocationDetails locationDetails = PhysicalServerBackupLocationMapper.ToLocationDetails(physicalServerBackupLocation);
                // The mapped location already contains the credentials chosen above, so
                // GetRestorableServers gets no separate credential arguments.
                List<Contracts.Data.RestorableServerDetails> restorableServerDetailsList = CmcClientProvider.UIFunctions.GetRestorableServers(locationDetails);
                List<PhysicalServerRestorableServer> restorableRealmList = PhysicalServerRestorableServerMapper.ToPhysicalServerRestorableRealmList(restorableServerDetailsList);
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToRetrieveRestorableServers(instructionContext, restorableRealmList));
                LogCMCResult(sdkResult);
            }
            catch (JobAlreadyInProgressException)
            {
                logger.Warn("Job already in progress", this);
                ReplyWithFailure(instructionContext);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveRestorableServers", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Lists the restorable backup versions of one server at a location. The credential
        /// fallback matches the one in the restorable servers handler.
        /// </summary>
        public void SocketClient_OnRetrieveRestorableVersions(InstructionContext instructionContext, PhysicalServerRetrieveRestorableVersionsDetails physicalServerRetrieveRestorableVersionsDetails)
        {
            try
            {
                CmcClientProvider cmcClientProvider = CmcClientProvider.GetInstance();
                // The incoming password is decrypted in place before the Network and Server
                // fallbacks below can replace it.
                physicalServerRetrieveRestorableVersionsDetails.BackupLocation.Password = cmcClientProvider.DecryptString(physicalServerRetrieveRestorableVersionsDetails.BackupLocation.Password);

                // For a Network location with no username, the saved network credentials are used,
                // as in the other restore-related handlers.
                if (physicalServerRetrieveRestorableVersionsDetails.BackupLocation.Username == null && physicalServerRetrieveRestorableVersionsDetails.BackupLocation.BackupLocationType == WelleRix.Contracts.Dto.Enums.Common.BackupLocationType.Network)
                {
                    BackupSettings savedBackupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
                    physicalServerRetrieveRestorableVersionsDetails.BackupLocation.Domain = savedBackupSettings.BackupLocationDetails.NetworkCredentials.Domain;
                    physicalServerRetrieveRestorableVersionsDetails.BackupLocation.Username = savedBackupSettings.BackupLocationDetails.NetworkCredentials.Username;
                    physicalServerRetrieveRestorableVersionsDetails.BackupLocation.Password = (string)savedBackupSettings.BackupLocationDetails.NetworkCredentials.Password;
                }

                // For a Server location with no username, the saved offsite server address,
                // credentials and both ports are used.
                if (physicalServerRetrieveRestorableVersionsDetails.BackupLocation.Username == null && physicalServerRetrieveRestorableVersionsDetails.BackupLocation.BackupLocationType == WelleRix.Contracts.Dto.Enums.Common.BackupLocationType.Server)
                {
                    BackupSettings savedBackupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
                    physicalServerRetrieveRestorableVersionsDetails.BackupLocation.Path = savedBackupSettings.AosSettings.AosLocationDetails.ServerAddress;

                    physicalServerRetrieveRestorableVersionsDetails.BackupLocation.Username = savedBackupSettings.AosSettings.AosLocationDetails.Username;
                    physicalServerRetrieveRestorableVersionsDetails.BackupLocation.Password = (string)savedBackupSettings.AosSettings.AosLocationDetails.Password;
                    physicalServerRetrieveRestorableVersionsDetails.BackupLocation.TransmitPort = savedBackupSettings.AosSettings.AosLocationDetails.TransmitPort;
                    physicalServerRetrieveRestorableVersionsDetails.BackupLocation.ControlPort = savedBackupSettings.AosSettings.AosLocationDetails.ControlPort;
                }

                // The variable named physicalServerBackupLocation holds the mapped location. The
                // variable named locationDetails holds the mapped server, and the call below takes
                // them in that order.
                Contracts.Data.LocationDetails physicalServerBackupLocation = PhysicalServerBackupLocationMapper.ToLocationDetails(physicalServerRetrieveRestorableVersionsDetails.BackupLocation);
                Contracts.Data.RestorableServerDetails locationDetails = PhysicalServerRestorableServerMapper.ToRestorableServerDetails(physicalServerRetrieveRestorableVersionsDetails.PhysicalServer);
                var restorableVersions = CmcClientProvider.UIFunctions.GetRestorableVersionsAndRealmDetails(physicalServerBackupLocation, locationDetails);
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToRetrieveRestorableVersions(instructionContext, PhysicalServerRestorableServerMapper.ToPhysicalServerBackupVersion(restorableVersions)));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveRestorableVersions", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Reads the protected disks configuration and sends it in the remote volume-details shape.
        /// </summary>
        public void SocketClient_OnRetrieveVolumes(InstructionContext instructionContext)
        {
            try
            {
                ProtectedDisksInfo protectedDisk = CmcClientProvider.UIFunctions.GetProtectedDisks();

                var physicalServerVolumeDetails = PhysicalServerVolumeDetailsMapper.ToPhysicalServerVolumeDetails(protectedDisk);

                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToRetrieveVolumes(instructionContext, physicalServerVolumeDetails));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveVolumes", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Stores a new backup encryption key sent by the remote side.
        /// </summary>
        public void SocketClient_OnSetBackupEncryptionKey(InstructionContext instructionContext, string encryptedBackupEncryptionKey)
        {
            try
            {
                // The key arrives encrypted for transport and is decrypted before it is stored.
                string backupEncryptionKey = CmcClientProvider.GetInstance().DecryptString(encryptedBackupEncryptionKey);

                // The key is set on the currently loaded settings object. That whole object is
                // then saved, so the other settings stay as they were.
                BackupSettings backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
                // The plain key is converted to LannotoEncryptedString with an explicit cast
                // before being assigned.
                backupSettings.EncryptionKey = (LannotoEncryptedString)backupEncryptionKey;
                CmcClientProvider.UIFunctions.SaveBackupSettings(backupSettings);
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToSetBackupEncryptionKey(instructionContext));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnSetBackupEncryptionKey", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Applies backup settings from the remote side. Checks run in a fixed order, and each
        /// failed check replies with failure and returns before anything is saved.
        /// </summary>
        public void SocketClient_OnSetBackupSettings(InstructionContext instructionContext, PhysicalServerBackupSettings physicalServerBackupSettings)
        {
            try
            {
                // Rejects enabled schedules with an empty schedule list before any decryption or
                // config access. A null Schedules list would throw here and end up in the catch
                // block.
                if (physicalServerBackupSettings.EnableSchedules && physicalServerBackupSettings.Schedules.Count == 0)
                {
                    logger.Error("At least one scheduled time should be set if scheduled backups are enabled.", this);
                    ReplyWithFailure(instructionContext);
                    return;
                }

                CmcClientProvider cmcClientProvider = CmcClientProvider.GetInstance();
                // The primary location password arrives encrypted and is decrypted in place. The
                // offsite password is decrypted only when offsite settings were sent at all.
                physicalServerBackupSettings.BackupLocation.Password = cmcClientProvider.DecryptString(physicalServerBackupSettings.BackupLocation.Password);

                if (physicalServerBackupSettings.OffsiteSettings != null)
                {
                    physicalServerBackupSettings.OffsiteSettings.Password = cmcClientProvider.DecryptString(physicalServerBackupSettings.OffsiteSettings.Password);
                }

                IConfigFile config = ConfigProvider.GetInstance().GetCurrentConfig();
                BackupSettings savedBackupSettings = config.GetBackupSettings();
                // Keeps the location held before the mapping. It is compared against the mapped
                // result to detect a path or location change.
                Contracts.Data.LocationDetails savedBackupDetails = savedBackupSettings.BackupLocationDetails;

                // Offsite copies are accepted only if an encryption key was already saved. The
                // check reads the saved settings before the incoming ones are merged in.
                if (string.IsNullOrEmpty((string)savedBackupSettings.EncryptionKey) && physicalServerBackupSettings.OffsiteCopiesEnabled)
                {
                    logger.Error($"An encryption key is needed for Offsite Copies to be enabled.", this);
                    ReplyWithFailure(instructionContext);
                    return;
                }

                // Merges the incoming settings onto the saved ones. From here on,
                // savedBackupSettings refers to the merged result.
                savedBackupSettings = PhysicalServerBackupSettingsMapper.ToBackupSettings(physicalServerBackupSettings, savedBackupSettings);

                // Rejects a network location whose path changed while both username and password
                // are missing. If the path stays the same and no credentials are sent, the check
                // passes. If the path moves from one share to another with no credentials, the
                // request fails.
                if (savedBackupSettings.BackupLocationDetails.LocationType == WindowsAgent.Contracts.Data.LocationType.Network
                    && savedBackupSettings.BackupLocationDetails.NetworkCredentials.Username == null
                    && (savedBackupSettings.BackupLocationDetails.NetworkCredentials.Password.IsNull())
                    && savedBackupSettings.BackupLocationDetails.Path != savedBackupDetails.Path)
                {
                    logger.Error($"Network backup location changed to {savedBackupSettings.BackupLocationDetails.Path} but no credentials were received.", this);
                    ReplyWithFailure(instructionContext);
                    return;
                }

                // When IsChanged reports a different location, IsFirstPrimaryBackup is set and the
                // system settings are saved first. That save stands even if the backup settings
                // save below returns false.
                if (LocationDetailsHelpers.IsChanged(savedBackupSettings.BackupLocationDetails, savedBackupDetails))
                {
                    SystemSettings systemSettings = config.GetSystemSettings();
                    systemSettings.IsFirstPrimaryBackup = true;
                    CmcClientProvider.UIFunctions.SaveSystemSettings(systemSettings);
                }

                // SaveBackupSettings signals failure with false. That leads to a failure reply
                // without any exception being thrown.
                if (CmcClientProvider.UIFunctions.SaveBackupSettings(savedBackupSettings))
                {
                    var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToSetBackupSettings(instructionContext));
                    LogCMCResult(sdkResult);
                }
                else
                {
                    ReplyWithFailure(instructionContext);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnSetBackupSettings", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Applies or clears the license, then re-syncs data. An acknowledgement is sent even when
        /// the payload is null.
        /// </summary>
        public void SocketClient_OnSetLicenseKey(InstructionContext instructionContext, PhysicalServerLicense physicalServerLicense)
        {
            try
            {
                if (physicalServerLicense != null)
                {
                    // A null or empty key removes the current license instead of activating a new
                    // one.
                    if (string.IsNullOrEmpty(physicalServerLicense.Key))
                    {
                        logger.Info("Received empty key in OnSetLicenseKey, clearing license", this);
                        LicensingProvider.GetInstance().RemoveLicense();
                    }
                    else
                    {
                        logger.Info("Received key from OnSetLicenseKey", this);
                        // The key is passed to ActivateLicenseKey along with the literal true as
                        // its second argument.
                        CmcClientProvider.UIFunctions.ActivateLicenseKey(physicalServerLicense.Key, true);
                    }

                    // Runs after both removal and activation, so the sync reflects whichever
                    // license state has just been set.
                    CmcClientProvider.GetInstance().Infrastructure.SyncData();
                }
                else
                {
                    // A null license object is only logged as a warning. Execution falls through
                    // to the success reply below.
                    logger.Warn("Cloud SDK returned a null object from OnSetLicenseKey", this);
                }

                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToSetLicenseKey(instructionContext));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnSetLicenseKey", ex);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Maps the remote volume selection to ProtectedDisks and saves it. Any exception from the
        /// mapping or the save leads to a failure reply.
        /// </summary>
        public void SocketClient_OnSetProtectedVolumes(InstructionContext instructionContext, PhysicalServerVolumeDetails physicalServerVolumeDetails)
        {
            try
            {
                ProtectedDisks protectedDisks = PhysicalServerVolumeDetailsMapper.ToProtectedDisks(physicalServerVolumeDetails);
                CmcClientProvider.UIFunctions.SaveProtectedDisks(protectedDisks);
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToSetProtectedVolumes(instructionContext));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnSetProtectedVolumes", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// The acknowledgement is sent only after StartBackup returns without throwing.
        /// </summary>
        public void SocketClient_OnStartBackup(InstructionContext instructionContext)
        {
            try
            {
                CmcClientProvider.UIFunctions.StartBackup();
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToStartBackup(instructionContext));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnStartBackup", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// StartOffsiteCopy is called with the literal false. Success is acknowledged only if that
        /// call does not throw.
        /// </summary>
        public void SocketClient_OnStartOffsiteCopy(InstructionContext instructionContext)
        {
            try
            {
                CmcClientProvider.UIFunctions.StartOffsiteCopy(false);
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToStartOffsiteCopy(instructionContext));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnStartOffsiteCopy", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Starts an upgrade to the requested version, checked against the given checksum and
        /// certificate thumbprint.
        /// </summary>
        public void SocketClient_OnStartInstallation(InstructionContext instructionContext, PhysicalServerStartInstallationDetails physicalServerStartInstallationDetails)
        {
            try
            {
                UpgradeHelper upgradeHelper = new UpgradeHelper(logger);
                // The upgrade outcome is reported through Infrastructure.UpdateInstallationStatus
                // as either Installing or UpdateFailed. The instruction itself is acknowledged
                // either way.
                if (upgradeHelper.UpgradeInstallation(physicalServerStartInstallationDetails.Version, physicalServerStartInstallationDetails.Checksum, physicalServerStartInstallationDetails.CertificateThumbprint))
                {
                    physicalServerSdkProvider.Infrastructure.UpdateInstallationStatus(WelleRix.Contracts.Dto.Enums.Common.InstallationStatus.Installing);
                }
                else
                {
                    physicalServerSdkProvider.Infrastructure.UpdateInstallationStatus(WelleRix.Contracts.Dto.Enums.Common.InstallationStatus.UpdateFailed);
                }
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToStartInstallation(instructionContext));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnStartInstallation", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Starts a restore. Before it does, it decrypts every secret in the request and, for a
        /// virtual machine restore, checks the hypervisor credentials.
        /// </summary>
        public void SocketClient_OnStartRestore(InstructionContext instructionContext, PhysicalServerRestoreDetails physicalServerRestoreDetails)
        {
            try
            {
                CmcClientProvider cmcClientProvider = CmcClientProvider.GetInstance();
                // Four values arrive encrypted: the host password, the version's encryption key,
                // and the source and target location passwords. All are decrypted in place before
                // the mapping.
                physicalServerRestoreDetails.HostDetails.Password = cmcClientProvider.DecryptString(physicalServerRestoreDetails.HostDetails.Password);
                physicalServerRestoreDetails.BackupVersion.EncryptionKey = cmcClientProvider.DecryptString(physicalServerRestoreDetails.BackupVersion.EncryptionKey);
                physicalServerRestoreDetails.SourceBackupLocation.Password = cmcClientProvider.DecryptString(physicalServerRestoreDetails.SourceBackupLocation.Password);
                physicalServerRestoreDetails.TargetBackupLocation.Password = cmcClientProvider.DecryptString(physicalServerRestoreDetails.TargetBackupLocation.Password);

                // Only the source location gets the saved-credential fallback. A Network source
                // with no username takes the saved network credentials.
                if (physicalServerRestoreDetails.SourceBackupLocation.Username == null && physicalServerRestoreDetails.SourceBackupLocation.BackupLocationType == WelleRix.Contracts.Dto.Enums.Common.BackupLocationType.Network)
                {
                    BackupSettings savedBackupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
                    physicalServerRestoreDetails.SourceBackupLocation.Domain = savedBackupSettings.BackupLocationDetails.NetworkCredentials.Domain;
                    physicalServerRestoreDetails.SourceBackupLocation.Username = savedBackupSettings.BackupLocationDetails.NetworkCredentials.Username;
                    physicalServerRestoreDetails.SourceBackupLocation.Password = (string)savedBackupSettings.BackupLocationDetails.NetworkCredentials.Password;
                }

                // A Server source with no username takes the saved offsite server address,
                // credentials and ports. The target location is never filled this way.
                if (physicalServerRestoreDetails.SourceBackupLocation.Username == null && physicalServerRestoreDetails.SourceBackupLocation.BackupLocationType == WelleRix.Contracts.Dto.Enums.Common.BackupLocationType.Server)
                {
                    BackupSettings savedBackupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
                    physicalServerRestoreDetails.SourceBackupLocation.Path = savedBackupSettings.AosSettings.AosLocationDetails.ServerAddress;

                    physicalServerRestoreDetails.SourceBackupLocation.Username = savedBackupSettings.AosSettings.AosLocationDetails.Username;
                    physicalServerRestoreDetails.SourceBackupLocation.Password = (string)savedBackupSettings.AosSettings.AosLocationDetails.Password;
                    physicalServerRestoreDetails.SourceBackupLocation.TransmitPort = savedBackupSettings.AosSettings.AosLocationDetails.TransmitPort;
                    physicalServerRestoreDetails.SourceBackupLocation.ControlPort = savedBackupSettings.AosSettings.AosLocationDetails.ControlPort;
                }

                RestoreDetails restoreDetails = PhysicalServerRestoreDetailsMapper.ToRestoreDetails(physicalServerRestoreDetails);
                // Only the VirtualMachine restore type tests the hypervisor connection; for other
                // types, the && skips the test. Any status other than Success ends the request
                // before StartRestore is called.
                if (restoreDetails.RestoreType == RestoreType.VirtualMachine
                    && CmcClientProvider.UIFunctions.TestHyperVConnection(restoreDetails.HostDetails.ServerAddress, restoreDetails.HostDetails.Credentials) !=
                                                                                                                                                    ConnectionStatus.Success)
                {
                    logger.Error("Invalid host credentials sent in OnStartRestore.", this);
                    ReplyWithFailure(instructionContext);
                    return;
                }

                // The acknowledgement below is sent only if StartRestore returns without throwing.
                CmcClientProvider.UIFunctions.StartRestore(restoreDetails);

                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToStartRestore(instructionContext));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnStartRestore", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Tests whether a backup location can be reached. A local path is checked on disk, and any
        /// other location type is checked through VerifyNetworkBackupLocation.
        /// </summary>
        public void SocketClient_OnTestBackupLocationConnectivity(InstructionContext instructionContext, PhysicalServerBackupLocation physicalServerBackupLocation)
        {
            try
            {
                // The request is mapped without decrypting anything first. The password is
                // decrypted from the mapped credentials only in the non-local branch.
                Contracts.Data.LocationDetails backupLocation = PhysicalServerBackupLocationMapper.ToLocationDetails(physicalServerBackupLocation);

                VerifyBackupLocationResponse backupLocationResponse = new VerifyBackupLocationResponse();
                if (backupLocation.LocationType == WindowsAgent.Contracts.Data.LocationType.Local)
                {
                    // For a local location, only LocalOrUncPathExists is set, from
                    // Directory.Exists. BackupLocationAvailabilityStatus keeps the value it has in
                    // a new response object.
                    backupLocationResponse.LocalOrUncPathExists = Directory.Exists(backupLocation.Path);
                }
                else
                {
                    string decryptedPassword = CmcClientProvider.GetInstance().DecryptString((string)backupLocation.NetworkCredentials.Password);
                    // The verification status is stored as its integer value in the response.
                    backupLocationResponse.BackupLocationAvailabilityStatus = (int)CmcClientProvider.UIFunctions.VerifyNetworkBackupLocation(backupLocation.Path, backupLocation.NetworkCredentials.Domain, backupLocation.NetworkCredentials.Username, decryptedPassword);
                    // Any status other than NotConnected or SomeException counts as the path
                    // existing. For those two, LocalOrUncPathExists keeps its default of false.
                    if (backupLocationResponse.BackupLocationAvailabilityStatus != (int)Contracts.Data.LocationManagement.BackupLocationAvailablityStatus.NotConnected &&
                        backupLocationResponse.BackupLocationAvailabilityStatus != (int)Contracts.Data.LocationManagement.BackupLocationAvailablityStatus.SomeException)
                    {
                        backupLocationResponse.LocalOrUncPathExists = true;
                    }
                }
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToTestBackupLocationConnectivity(instructionContext, backupLocationResponse));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnTestBackupLocationConnectivity", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Tests a connection to the offsite server using the address, credentials, control port
        /// and transmit port from the request.
        /// </summary>
        private void SocketClient_OnTestAosConnectivity(InstructionContext instructionContext, PhysicalServerOffsiteSettings physicalServerOffsiteSettings)
        {
            try
            {
                Contracts.Data.OffsiteServerLocationDetails offsiteServerLocationDetails = PhysicalServerOffsiteSettingsMapper.ToLocationDetails(physicalServerOffsiteSettings);
                // The password in the mapped details is still encrypted. It is decrypted just
                // before the connection test.
                string decryptedPassword = CmcClientProvider.GetInstance().DecryptString((string)offsiteServerLocationDetails.Password);
                Contracts.Data.LocationManagement.AosConnectionStatus testConnectionResponse = CmcClientProvider.UIFunctions.TestAosConnection(offsiteServerLocationDetails.ServerAddress, offsiteServerLocationDetails.Username, decryptedPassword, offsiteServerLocationDetails.ControlPort, offsiteServerLocationDetails.TransmitPort);
                // The connection status is mapped to the remote response type before it is sent.
                InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToTestAosConnectivity(instructionContext, TestAosConnectionResponseMapper.ToTestAosConnectionResponse(testConnectionResponse)));
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnTestAosConnectivity", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Tests credentials against a hypervisor host and sends the resulting connection status.
        /// </summary>
        public void SocketClient_OnTestHypervisorConnectivity(InstructionContext instructionContext, PhysicalServerHostDetails physicalServerHostDetails)
        {
            // This decryption and the credential setup below run before the try block.
            string decryptedPassword = CmcClientProvider.GetInstance().DecryptString(physicalServerHostDetails.Password);

            LoginCredentials loginCredentials = new LoginCredentials();
            loginCredentials.Username = physicalServerHostDetails.Username;
            loginCredentials.Domain = physicalServerHostDetails.Domain;
            // The decrypted password is stored back as a LannotoEncryptedString with an explicit
            // cast, which is the type LoginCredentials holds.
            loginCredentials.Password = (LannotoEncryptedString)decryptedPassword;

            ConnectionStatus testConnectionResponse;
            try
            {
                // TestHyperVConnection returns a ConnectionStatus. Its mapped value is sent as is,
                // so a failed login is a normal reply rather than a failure reply.
                testConnectionResponse =
                    CmcClientProvider.UIFunctions.TestHyperVConnection(physicalServerHostDetails.ServerAddress, loginCredentials);

                var sdkResult = InvokeSDKCall(() =>
                    physicalServerSdkProvider.SocketReplies.ReplyToTestHypervisorConnectivity(instructionContext,
                        ConnectionStatusMapper.ToPhysicalServerHostConnectionStatusResponse(testConnectionResponse)));

                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnTestHypervisorConnectivity", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Unregister comes from the base class. This handler sends a reply itself only when
        /// Unregister throws.
        /// </summary>
        public void SocketClient_OnUnlinkFromCmc(InstructionContext instructionContext)
        {
            try
            {
                logger.Info("Unregister process started from CMC", this);
                Unregister();
            }
            catch (Exception ex)
            {
                logger.Error("Error in On Unlink From CMC", ex);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Checks a restore encryption key against the backup at a location and replies with the
        /// resulting boolean.
        /// </summary>
        public void SocketClient_OnVerifyBackupEncryptionKeyForRestore(InstructionContext instructionContext, PhysicalServerVerifyBackupEncryptionKeyForRestoreDetails restoreDetails)
        {
            try
            {
                CmcClientProvider cmcClientProvider = CmcClientProvider.GetInstance();
                // The location password and the version's encryption key both arrive encrypted and
                // are decrypted before the test.
                restoreDetails.BackupLocation.Password = cmcClientProvider.DecryptString(restoreDetails.BackupLocation.Password);
                string backupEncryptionKey = cmcClientProvider.DecryptString(restoreDetails.BackupVersion.EncryptionKey);

                IConfigFile config = ConfigProvider.GetInstance().GetCurrentConfig();
                // The realm id is passed to TestEncryptionKey as a string. A wrong key leads to a
                // normal reply with false, not a failure reply.
                bool encryptionKeyValid = CmcClientProvider.UIFunctions.TestEncryptionKey(PhysicalServerBackupLocationMapper.ToLocationDetails(restoreDetails.BackupLocation), restoreDetails.BackupVersion.RealmId.ToString(), backupEncryptionKey);

                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyToVerifyBackupEncryptionKeyForRestore(instructionContext, encryptionKeyValid));
                LogCMCResult(sdkResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnVerifyBackupEncryptionKeyForRestore", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// The shared fallback reply. It sends an empty ErrorNotificationBrief for the instruction,
        /// so the remote side gets an answer even when a handler fails.
        /// </summary>
        private void ReplyWithFailure(InstructionContext instructionContext)
        {
            // Any exception from sending is swallowed here. That way, catch blocks that call this
            // method cannot throw a second time.
            try
            {
                logger.Warn("Instruction Processing Failed: Replying with Failure", this);
                var sdkResult = InvokeSDKCall(() => physicalServerSdkProvider.SocketReplies.ReplyWithFailure(instructionContext, new ErrorNotificationBrief()));
                LogCMCResult(sdkResult);
            }
            catch (Exception)
            {
                // ignore exceptions due Reply failed to send.
            }
        }
    }
}
