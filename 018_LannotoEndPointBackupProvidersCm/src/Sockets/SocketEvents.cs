/*
 * Answers instructions that arrive through the endpoint SDK's socket client. The constructor
 * subscribes one handler per instruction event. Each handler checks its details object and acts
 * through CmcClientProvider.UiFunctions, or through the result store, reporting or SDK
 * infrastructure. It then builds the matching response, sends it with a SocketReplies call wrapped
 * in InvokeSDKCall, and logs the returned result with LogCMCResult. A handler that throws logs the
 * error and answers through ReplyWithFailure, so the sender still gets a reply. Encrypted account
 * keys, signatures and credentials in the details are decrypted just before use.
 */
using Lannoto.EndPointBackup.Providers.CmcClient.Common;
using Lannoto.EndPointBackup.Providers.ResultStore;
using WelleRix.Contracts.Dto.EndpointApi;
using WelleRix.Contracts.Dto.EndpointSdk;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Endpoint;
using WelleRix.Sdk.Contracts.Data.Results;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Data;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using Lannoto.EndPointBackup.Contracts.Data.Api.Restore;
using Lannoto.EndPointBackup.Contracts.Data.LocationManagement;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data.Cloud.Sockets;
using Lannoto.EndPointBackup.Contracts.Exceptions;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Mappers;
using Lannoto.EndPointBackup.Providers.CmcClient.Mappers;
using Lannoto.WindowsAgent.Contracts.Data;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Sockets
{
    /// <summary>
    /// Declares no fields of its own. The logger, endpointSdkProvider, InvokeSDKCall and
    /// LogCMCResult come from BaseApi, and the real work is delegated to the static
    /// CmcClientProvider, so handlers share state only through those.
    /// </summary>
    public class SocketEvents : BaseApi, ISocketEvents
    {
        /// <summary>
        /// Subscribes the handlers below to their socket client events when the object is built,
        /// pairing each event with the handler of the same name. An instruction is handled here
        /// only from the moment this constructor has attached its handler.
        /// </summary>
        internal SocketEvents(ITraceSource logProvider,
            IEndpointSdkProvider endpointSdkProvider) : base(logProvider, endpointSdkProvider)
        {
            // Register for socket events
            this.endpointSdkProvider.SocketClient.OnAbortJob += SocketClient_OnAbortJob;
            this.endpointSdkProvider.SocketClient.OnSetBackupLocation += SocketClient_OnSetBackupLocation;
            this.endpointSdkProvider.SocketClient.OnApproveEndpoints += SocketClient_OnApproveEndpoints;
            this.endpointSdkProvider.SocketClient.OnAssignBackupPolicies += SocketClient_OnAssignBackupPolicies;
            this.endpointSdkProvider.SocketClient.OnChangeDefaultBackupPolicies += SocketClient_OnChangeDefaultBackupPolicies;
            this.endpointSdkProvider.SocketClient.OnConfigureInstallation += SocketClient_OnConfigureInstallation;
            this.endpointSdkProvider.SocketClient.OnConsentToStartFromScratch += SocketClient_OnConsentToStartFromScratch;
            this.endpointSdkProvider.SocketClient.OnCreateDirectory += SocketClient_OnCreateDirectory;
            this.endpointSdkProvider.SocketClient.OnDeleteBackupData += SocketClient_OnDeleteBackupData;
            this.endpointSdkProvider.SocketClient.OnDeleteBackupLocations += SocketClient_OnDeleteBackupLocations;
            this.endpointSdkProvider.SocketClient.OnDeleteBackupPolicies += SocketClient_OnDeleteBackupPolicies;
            this.endpointSdkProvider.SocketClient.OnDeleteEndpoints += SocketClient_OnDeleteEndpoints;
            this.endpointSdkProvider.SocketClient.OnEndGranularRestoreSession += SocketClient_OnEndGranularRestoreSession;
            this.endpointSdkProvider.SocketClient.OnGenerateAndSendErrorReports += SocketClient_OnGenerateAndSendErrorReports;
            this.endpointSdkProvider.SocketClient.OnRequestStorageUsageUpdate += SocketClient_OnRequestStorageUsageUpdate;
            this.endpointSdkProvider.SocketClient.OnRetrieveBackupLocations += SocketClient_OnRetrieveBackupLocations;
            this.endpointSdkProvider.SocketClient.OnRetrieveBackupPolicies += SocketClient_OnRetrieveBackupPolicies;
            this.endpointSdkProvider.SocketClient.OnRetrieveDirectoryList += SocketClient_OnRetrieveDirectoryList;
            this.endpointSdkProvider.SocketClient.OnRetrieveDriveList += SocketClient_OnRetrieveDriveList;
            this.endpointSdkProvider.SocketClient.OnRetrieveGranularRestoreDirectories += SocketClient_OnRetrieveGranularRestoreDirectories;
            this.endpointSdkProvider.SocketClient.OnRetrieveInstallationConfiguration += SocketClient_OnRetrieveInstallationConfiguration;
            this.endpointSdkProvider.SocketClient.OnRetrieveInstallationDetails += SocketClient_OnRetrieveInstallationDetails;
            this.endpointSdkProvider.SocketClient.OnRetrieveJobErrorMessage += SocketClient_OnRetrieveJobErrorMessage;
            this.endpointSdkProvider.SocketClient.OnRetrieveRestorableEndpoints += SocketClient_OnRetrieveRestorableEndpoints;
            this.endpointSdkProvider.SocketClient.OnRetrieveRestorableVersions += SocketClient_OnRetrieveRestorableVersions;
            this.endpointSdkProvider.SocketClient.OnSetBackupPolicies += SocketClient_OnSetBackupPolicies;
            this.endpointSdkProvider.SocketClient.OnSetLicenseKey += SocketClient_OnSetLicenseKey;
            this.endpointSdkProvider.SocketClient.OnStartBackups += SocketClient_OnStartBackups;
            this.endpointSdkProvider.SocketClient.OnStartGranularRestoreSession += SocketClient_OnStartGranularRestoreSession;
            this.endpointSdkProvider.SocketClient.OnStartInstallation += SocketClient_OnStartInstallation;
            this.endpointSdkProvider.SocketClient.OnStartRestore += SocketClient_OnStartRestore;
            this.endpointSdkProvider.SocketClient.OnTestBackupLocationConnectivity += SocketClient_OnTestBackupLocationConnectivity;
            this.endpointSdkProvider.SocketClient.OnFilterGranularRestoreFiles += SocketClient_OnFilterGranularRestoreFiles;
            this.endpointSdkProvider.SocketClient.OnUnconfigureCustomer += SocketClient_OnUnconfigureCustomer;
            this.endpointSdkProvider.SocketClient.OnModifyIpAddress += SocketClient_OnModifyIpAddress;
            this.endpointSdkProvider.SocketClient.OnConfigureCustomerEncryption += SocketClient_OnConfigureCustomerEncryption;
            this.endpointSdkProvider.SocketClient.OnCustomerEncryptionKeySet += SocketClient_OnCustomerEncryptionKeySet;
            this.endpointSdkProvider.SocketClient.OnVerifyDecryptionKey += SocketClient_OnVerifyDecryptionKey;
            this.endpointSdkProvider.SocketClient.OnSetGroupLabels += SocketClient_OnSetGroupLabels;
            this.endpointSdkProvider.SocketClient.OnSetEndpointAgents += SocketClient_OnSetEndpointAgents;
            this.endpointSdkProvider.SocketClient.OnDeleteGroupLabels += SocketClient_OnDeleteGroupLabels;
            this.endpointSdkProvider.SocketClient.OnViewSkippedFiles += SocketClient_OnViewSkippedFiles;
            this.endpointSdkProvider.SocketClient.OnSkipFiles += SocketClient_OnSkipFiles;
            this.endpointSdkProvider.SocketClient.OnUpdateDisabledEndpoint += SocketClient_OnUpdateDisabledEndpoint;
        }

        #region Replies

        /// <summary>
        /// Enables or disables a batch of endpoints with one call. The reply therefore reports a
        /// single shared outcome for the whole batch rather than a separate outcome per endpoint.
        /// </summary>
        private void SocketClient_OnUpdateDisabledEndpoint(InstructionContext instructionContext, EndpointManagerUpdateDisabledEndpointDetails updateDisabledEndpoints)
        {
            try
            {
                // A null details object throws here, and the catch below turns it into a generic
                // failure reply. Most handlers in this class open with this same check.
                if (updateDisabledEndpoints == null) { throw new ArgumentNullException(nameof(updateDisabledEndpoints)); }

                // All endpoint ids go to DisableEndpoints together, and DisableEndpoint on the
                // details chooses the direction. The single bool that comes back is copied into
                // every entry built below.
                var success = CmcClientProvider.UiFunctions.DisableEndpoints(updateDisabledEndpoints.DisableEndpoint, updateDisabledEndpoints.EndpointIdentifiers.Select(x => x.EndpointId).ToList());
                var responseList = new List<UpdateDisabledEndpointResponseResult>();

                // For example, three identifiers and a false result give three entries, each
                // marked Failure. An empty identifier list gives an empty result list but still a
                // normal reply.
                foreach (var eid in updateDisabledEndpoints.EndpointIdentifiers)
                {
                    responseList.Add(
                        new UpdateDisabledEndpointResponseResult
                        {
                            EndpointIdentifier = eid,
                            UpdateDisabledEndpointResult = success ? UpdateDisabledEndpointResult.Success : UpdateDisabledEndpointResult.Failure
                        }
                    );
                }

                // The reply is sent only after every entry is built. If anything above throws, the
                // catch sends the generic failure reply instead.
                var result = InvokeSDKCall(() =>
                    endpointSdkProvider.SocketReplies.ReplyToUpdateDisabledEndpoint(instructionContext, new EndpointManagerUpdateDisabledEndpointResponse { UpdateDisabledEndpointResponseResults = responseList })
                );

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnUpdateDisabledEndpoint", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Records which of an endpoint's skipped files should be ignored. The reply carries no
        /// payload, so reaching the reply call is the only signal of success. Any exception from
        /// the update turns into a failure reply.
        /// </summary>
        private void SocketClient_OnSkipFiles(InstructionContext instructionContext, EndpointManagerSkipFilesDetails skipFilesDetails)
        {
            try
            {
                if (skipFilesDetails == null)
                {
                    throw new ArgumentNullException(nameof(skipFilesDetails));
                }

                var endpointIdentifier = skipFilesDetails.EndpointIdentifier;

                // The file ids are passed together with both the endpoint id and its customer
                // entity id taken from the request's identifier.
                CmcClientProvider.UiFunctions.UpdateIgnoredSkippedFiles(endpointIdentifier.EndpointId, endpointIdentifier.CustomerEntityId, skipFilesDetails.FileIds);
                CloudReturnResult result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToSkipFilesMessage(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnSkipFiles", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Returns one page of an endpoint's skipped files. Limit and Offset choose the page, and
        /// GetSkippedFiles reports through hasMoreFiles whether another page exists. The reply
        /// forwards that flag so the caller can ask again with a larger offset.
        /// </summary>
        private void SocketClient_OnViewSkippedFiles(InstructionContext instructionContext, EndpointManagerViewSkippedFilesDetails viewSkippedFilesDetails)
        {
            try
            {
                if (viewSkippedFilesDetails == null)
                {
                    throw new ArgumentNullException(nameof(viewSkippedFilesDetails));
                }

                var endpointIdentifier = viewSkippedFilesDetails.EndpointIdentifier;

                // The search term goes through Utilities.RemoveRootFromPath first, so the lookup
                // receives the term as that helper reshapes it rather than exactly as sent.
                var skippedFiles = CmcClientProvider.UiFunctions.GetSkippedFiles(
                        endpointIdentifier.EndpointId,
                        endpointIdentifier.CustomerEntityId,
                        viewSkippedFilesDetails.Limit,
                        viewSkippedFilesDetails.Offset,
                        Utilities.RemoveRootFromPath(viewSkippedFilesDetails.SearchTerm),
                        out var hasMoreFiles
                    );

                // CmcMapper converts the internal skipped-file records into the reply's list type.
                // HasMore is copied unchanged from the out value.
                var viewSkippedFilesResponse = new EndpointManagerViewSkippedFilesResponse
                {
                    HasMore = hasMoreFiles,
                    SkippedFiles = CmcMapper.ToSkippedFileList(skippedFiles)
                };

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToViewSkippedFilesMessage(instructionContext, viewSkippedFilesResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnViewSkippedFiles", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Deletes each group label separately and reports one result per label, so a batch can
        /// come back with some successes and some failures.
        /// </summary>
        private void SocketClient_OnDeleteGroupLabels(InstructionContext instructionContext, EndpointManagerDeleteGroupLabelDetails deleteGroupLabelDetails)
        {
            try
            {
                if (deleteGroupLabelDetails == null)
                {
                    throw new ArgumentNullException(nameof(deleteGroupLabelDetails));
                }

                var deleteGroupLabelsResponse = new EndpointManagerDeleteGroupLabelsResponse
                {
                    DeleteGroupLabelResponseResults = new List<DeleteGroupLabelResponseResult>()
                };

                // A throw from one deletion stops the loop. Labels already deleted stay deleted,
                // but the caller then gets only the generic failure reply with no per-label
                // results.
                foreach (var groupLabelIdentifier in deleteGroupLabelDetails.GroupLabelIdentifiers)
                {
                    // DeleteGroupLabel's bool decides Success or Failure for this label alone, and
                    // the loop goes on to the next label either way.
                    var success = CmcClientProvider.UiFunctions.DeleteGroupLabel(groupLabelIdentifier.GroupLabelId, groupLabelIdentifier.CustomerEntityId);

                    var deleteGroupLabelResponseResult = new DeleteGroupLabelResponseResult
                    {
                        GroupLabelIdentifier = groupLabelIdentifier,
                        DeleteGroupLabelResult = success ? DeleteGroupLabelResult.Success : DeleteGroupLabelResult.Failure
                    };

                    deleteGroupLabelsResponse.DeleteGroupLabelResponseResults.Add(deleteGroupLabelResponseResult);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToDeleteGroupLabels(instructionContext, deleteGroupLabelsResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnDeleteGroupLabels", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Moves each listed endpoint into the group label named in its entry. The label is rebuilt
        /// from the entry's id and name plus the endpoint's customer entity id.
        /// </summary>
        private void SocketClient_OnSetEndpointAgents(InstructionContext instructionContext, EndpointManagerSetEndpointAgentDetails setEndpointAgentDetails)
        {
            try
            {
                if (setEndpointAgentDetails == null)
                {
                    throw new ArgumentNullException(nameof(setEndpointAgentDetails));
                }

                // Updates run one at a time and produce no per-endpoint result, and the reply
                // carries no payload. A throw partway leaves the earlier endpoints updated while
                // the caller sees a failure reply.
                foreach (var endpointAgent in setEndpointAgentDetails.EndpointAgents)
                {
                    var groupLabel = new GroupLabel()
                    {
                        Id = endpointAgent.GroupLabelId,
                        Name = endpointAgent.GroupLabelName,
                        EntityId = endpointAgent.EndpointIdentifer.CustomerEntityId
                    };

                    CmcClientProvider.UiFunctions.UpdateEndpointGroupLabel(endpointAgent.EndpointIdentifer.EndpointId, endpointAgent.EndpointIdentifer.CustomerEntityId, groupLabel);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToSetEndpointAgents(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnSetEndpointAgents", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Creates or updates group labels and reports one result per label. Each result echoes the
        /// label name as Description and carries the identifier, so the caller can match results to
        /// what it sent.
        /// </summary>
        private void SocketClient_OnSetGroupLabels(InstructionContext instructionContext, EndpointManagerSetGroupLabelDetails setGroupLabelDetails)
        {
            try
            {
                if (setGroupLabelDetails == null)
                {
                    throw new ArgumentNullException(nameof(setGroupLabelDetails));
                }

                var setGroupLabelResponse = new EndpointManagerSetGroupLabelResponse
                {
                    SetGroupLabelResponseResults = new List<SetGroupLabelResponseResult>()
                };

                foreach (var safeGroupLabel in setGroupLabelDetails.GroupLabels)
                {
                    var groupLabel = new GroupLabel()
                    {
                        Name = safeGroupLabel.GroupLabelName,
                        Id = safeGroupLabel.GroupLabelIdentifier.GroupLabelId,
                        EntityId = safeGroupLabel.GroupLabelIdentifier.CustomerEntityId
                    };

                    // UpdateGroupLabel's bool decides Success or Failure for this label only. The
                    // other labels in the batch are still attempted.
                    var success = CmcClientProvider.UiFunctions.UpdateGroupLabel(groupLabel);

                    var setGroupLabelResponseResult = new SetGroupLabelResponseResult
                    {
                        Description = safeGroupLabel.GroupLabelName,
                        GroupLabelIdentifier = safeGroupLabel.GroupLabelIdentifier,
                        SetGroupLabelResult = success ? SetGroupLabelResult.Success : SetGroupLabelResult.Failure
                    };

                    setGroupLabelResponse.SetGroupLabelResponseResults.Add(setGroupLabelResponseResult);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToSetGroupLabels(instructionContext, setGroupLabelResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnSetGroupLabels", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Checks a customer encryption key without storing it. The key arrives encrypted and is
        /// decrypted with the provider's DecryptString. The bool from ValidateCustomerEncryptionKey
        /// becomes ValidEncryptionKey in the reply. This handler takes the same details type as the
        /// configure-encryption instruction.
        /// </summary>
        private void SocketClient_OnVerifyDecryptionKey(InstructionContext instructionContext, EndpointManagerConfigureCustomerEncryptionDetails configureCustomerEncryptionDetails)
        {
            try
            {
                if (configureCustomerEncryptionDetails == null)
                {
                    throw new ArgumentNullException(nameof(configureCustomerEncryptionDetails));
                }

                // Decryption goes through the provider instance, so GetInstance must return a
                // usable provider at this point. If decryption throws, the catch sends a failure
                // reply rather than an invalid-key answer.
                var encryptionKey = CmcClientProvider.GetInstance().DecryptString(configureCustomerEncryptionDetails.EncryptionKey);
                var customerId = configureCustomerEncryptionDetails.CustomerId;
                var result = CmcClientProvider.UiFunctions.ValidateCustomerEncryptionKey(customerId, encryptionKey);

                var customerEncryptionKeyResponse = new EndpointManagerTestCustomerEncryptionKeyResponse
                {
                    ValidEncryptionKey = result
                };

                // A rejected key still produces a normal reply, with ValidEncryptionKey set to
                // false. Only an exception produces the failure reply.
                var response = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToTestCustomerEncryption(instructionContext, customerEncryptionKeyResponse));

                LogCMCResult(response);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnVerifyDecryptionKey", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Answers whether the given customer already has an encryption key set. The yes or no
        /// comes straight from IsCustomerEncryptionKeySet.
        /// </summary>
        private void SocketClient_OnCustomerEncryptionKeySet(InstructionContext instructionContext, EndpointManagerCustomerEncryptionKeySetDetails customerEncryptionKeySetDetails)
        {
            try
            {
                if (customerEncryptionKeySetDetails == null)
                {
                    throw new ArgumentNullException(nameof(customerEncryptionKeySetDetails));
                }

                var customerEncryptionKeySetResponse = new EndpointManagerCustomerEncryptionKeySetResponse
                {
                    CustomerEncryptionKeySet = CmcClientProvider.UiFunctions.IsCustomerEncryptionKeySet(customerEncryptionKeySetDetails.CustomerId)
                };

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToCustomerEncryptionKeySet(instructionContext, customerEncryptionKeySetResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnCustomerEncryptionKeySet", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Stores a customer encryption key. The encrypted key from the request is decrypted and
        /// saved under the customer id and name, and the reply carries no payload.
        /// </summary>
        private void SocketClient_OnConfigureCustomerEncryption(InstructionContext instructionContext, EndpointManagerConfigureCustomerEncryptionDetails configureCustomerEncryptionDetails)
        {
            try
            {
                if (configureCustomerEncryptionDetails == null)
                {
                    throw new ArgumentNullException(nameof(configureCustomerEncryptionDetails));
                }

                var encryptionKey = CmcClientProvider.GetInstance().DecryptString(configureCustomerEncryptionDetails.EncryptionKey);
                CmcClientProvider.UiFunctions.UpdateCustomerEncryptionKey(configureCustomerEncryptionDetails.CustomerId, configureCustomerEncryptionDetails.CustomerName, encryptionKey);
                // Drops this local's reference to the decrypted key once it has been handed to
                // UpdateCustomerEncryptionKey. The reply below needs no key.
                encryptionKey = string.Empty;

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToConfigureCustomerEncryption(instructionContext));
                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnConfigureCustomerEncryption", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Saves the friendly form of the manager's IP address. The reply carries both the raw and
        /// the friendly forms exactly as received.
        /// </summary>
        private void SocketClient_OnModifyIpAddress(InstructionContext instructionContext, EndpointManagerModifyIpAddressDetails modifyIpAddressDetails)
        {
            try
            {
                if (modifyIpAddressDetails == null)
                {
                    throw new ArgumentNullException(nameof(modifyIpAddressDetails));
                }

                // Only FriendlyIpAddress is passed on. IpAddress from the request is used just to
                // fill the reply.
                CmcClientProvider.UiFunctions.UpdateManagerIpAddress(modifyIpAddressDetails.FriendlyIpAddress);
                var modifyIpAddressResponse = new EndpointManagerModifyIpAddressResponse
                {
                    IpAddress = modifyIpAddressDetails.IpAddress,
                    FriendlyIpAddress = modifyIpAddressDetails.FriendlyIpAddress
                };

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToModifyIpAddress(instructionContext, modifyIpAddressResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnModifyIpAddress", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Lists the files in one directory of an open granular restore session, filtered by
        /// SearchTerm. It returns the page chosen by Offset and Limit, and HasMore says whether
        /// more matching files follow.
        /// </summary>
        public void SocketClient_OnFilterGranularRestoreFiles(InstructionContext instructionContext, EndpointManagerFilterGranularRestoreFileDetails filterGranularRestoreFileDetails)
        {
            try
            {
                if (filterGranularRestoreFileDetails == null)
                {
                    throw new ArgumentNullException(nameof(filterGranularRestoreFileDetails));
                }

                // SessionId is the id returned by the start-session handler below, and
                // ParentDirectoryId selects the folder within that session.
                var files = CmcClientProvider.UiFunctions.ListFileBrowsingFilesInFolder(
                    filterGranularRestoreFileDetails.SessionId,
                    filterGranularRestoreFileDetails.ParentDirectoryId,
                    filterGranularRestoreFileDetails.SearchTerm,
                    false
                );

                // A null list is answered with a failure reply and an early return instead of an
                // exception. Nothing is logged as an error for this case.
                if (files == null)
                {
                    ReplyWithFailure(instructionContext);
                    return;
                }

                // Sorting by name with the default string comparer gives the same order on every
                // call, which the offset paging below depends on. The sorted copy replaces the
                // original list.
                files = files.OrderBy(x => x.FileName).ToList();

                var filterGranularRestoreFilesResponse = new EndpointManagerFilterGranularRestoreFilesResponse
                {
                    HasMore = false,
                    Files = new List<GranularRestoreFile>(),
                    DirectoryId = filterGranularRestoreFileDetails.ParentDirectoryId
                };

                // The loop starts at Offset. An offset at or past the file count adds nothing, so
                // the reply has an empty list and HasMore stays false. If the files run out before
                // the page fills, HasMore also stays false.
                for (var i = filterGranularRestoreFileDetails.Offset; i < files.Count; i++)
                {
                    var file = files[i];

                    var granularRestoreFile = new GranularRestoreFile()
                    {
                        Id = file.Id,
                        Name = file.FileName,
                        Size = file.FileSize,
                        LastModified = file.DateModified,
                        ParentDirectoryId = filterGranularRestoreFileDetails.ParentDirectoryId
                    };

                    filterGranularRestoreFilesResponse.Files.Add(granularRestoreFile);

                    // When the page is full, the loop stops. For example, with 5 files, Offset 2
                    // and Limit 2, indexes 2 and 3 are added and HasMore becomes true because
                    // index 4 remains.
                    if (filterGranularRestoreFilesResponse.Files.Count >= filterGranularRestoreFileDetails.Limit)
                    {
                        // If the page fills on the last file, nothing is left, so HasMore stays
                        // false. With 4 files, Offset 2 and Limit 2, index 3 is the last one and
                        // the loop ends without setting the flag.
                        if (i == files.Count - 1)
                        {
                            break;
                        }

                        filterGranularRestoreFilesResponse.HasMore = true;
                        break;
                    }
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToFilterGranularRestoreFiles(instructionContext, filterGranularRestoreFilesResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnFilterGranularRestoreFiles", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Lists the backup versions each requested endpoint can be restored from and flattens them
        /// into one list. Each entry is tagged with its endpoint identifier, realm id and version.
        /// </summary>
        public void SocketClient_OnRetrieveRestorableVersions(InstructionContext instructionContext, EndpointManagerRetrieveRestorableVersionDetails retrieveRestorableVersionDetails)
        {
            try
            {
                if (retrieveRestorableVersionDetails == null)
                {
                    throw new ArgumentNullException(nameof(retrieveRestorableVersionDetails));
                }

                var restoreVersionsResponse = new EndpointManagerRetrieveRestorableVersionsResponse
                {
                    EndpointAgentBackupVersions = new List<EndpointAgentBackupVersion>()
                };

                AzureBackupLocation backupLocation = null;

                // BackupLocation is optional. Without it, a null location is passed to
                // GetRestorableVersions. When present, its Path holds an Azure connection string
                // whose AccountKey arrives encrypted.
                if (retrieveRestorableVersionDetails.BackupLocation != null)
                {
                    // The path is trimmed before parsing. The encrypted AccountKey is then
                    // replaced with its decrypted form and the string is rebuilt, so the mapped
                    // location carries a usable key. The request's details object is changed in
                    // place.
                    retrieveRestorableVersionDetails.BackupLocation.Path = retrieveRestorableVersionDetails.BackupLocation.Path.Trim();
                    var ccs = new AzureConnectionString(retrieveRestorableVersionDetails.BackupLocation.Path);
                    var encryptedAccountKey = ccs.GetParameterValue("AccountKey");
                    var unencryptedAccountKey = CmcClientProvider.GetInstance().DecryptString(encryptedAccountKey);
                    ccs.UpdateParameterValue("AccountKey", unencryptedAccountKey);
                    retrieveRestorableVersionDetails.BackupLocation.Path = ccs.ToString();
                    // The as cast yields null if the mapper returns a location of another type.
                    // That case then behaves like a request with no location.
                    backupLocation = CmcMapper.ToBaseLocation(retrieveRestorableVersionDetails.BackupLocation) as AzureBackupLocation;
                }

                foreach (var endpointIdentifier in retrieveRestorableVersionDetails.EndpointIdentifiers)
                {
                    // Each endpoint is queried separately, and an endpoint with no versions adds
                    // nothing. The reply is sent only after every endpoint has been queried.
                    var restorableVersionDetailsList = CmcClientProvider.UiFunctions.GetRestorableVersions(endpointIdentifier.EndpointId, backupLocation);

                    foreach (var restorableVersionDetails in restorableVersionDetailsList)
                    {
                        var endpointAgentBackupVersion = new EndpointAgentBackupVersion
                        {
                            EndpointIdentifier = endpointIdentifier,
                            RealmId = restorableVersionDetails.RealmId,
                            Version = restorableVersionDetails.Version
                        };

                        restoreVersionsResponse.EndpointAgentBackupVersions.Add(endpointAgentBackupVersion);
                    }
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToRetrieveRestorableVersions(instructionContext, restoreVersionsResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveRestorableVersions", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        public void SocketClient_OnUpdateInformation(InstructionContext instructionContext, EndpointManagerUpdateInformationDetails updateInformationDetails)
        {
        }

        /// <summary>
        /// Opens a file browsing session on one backup version of an endpoint and replies with its
        /// session id. The filter, directory and end-session handlers take that id to work within
        /// the session.
        /// </summary>
        public void SocketClient_OnStartGranularRestoreSession(InstructionContext instructionContext, EndpointManagerStartGranularRestoreSessionDetails startGranularRestoreSessionDetails)
        {
            try
            {
                if (startGranularRestoreSessionDetails == null)
                {
                    throw new ArgumentNullException(nameof(startGranularRestoreSessionDetails));
                }

                var endpointIdentifier = startGranularRestoreSessionDetails.EndpointIdentifier;

                AzureBackupLocation backupLocation = null;

                // The AccountKey inside the Azure connection string is decrypted the same way as
                // in the restorable-versions handler. With no BackupLocation, the version lookup
                // and the session start both receive a null location.
                if (startGranularRestoreSessionDetails.BackupLocation != null)
                {
                    startGranularRestoreSessionDetails.BackupLocation.Path = startGranularRestoreSessionDetails.BackupLocation.Path.Trim();
                    var ccs = new AzureConnectionString(startGranularRestoreSessionDetails.BackupLocation.Path);
                    var encryptedAccountKey = ccs.GetParameterValue("AccountKey");
                    var unencryptedAccountKey = CmcClientProvider.GetInstance().DecryptString(encryptedAccountKey);
                    ccs.UpdateParameterValue("AccountKey", unencryptedAccountKey);
                    startGranularRestoreSessionDetails.BackupLocation.Path = ccs.ToString();
                    backupLocation = CmcMapper.ToBaseLocation(startGranularRestoreSessionDetails.BackupLocation) as AzureBackupLocation;
                }

                // The request does not carry a realm id. It is found by matching BackupVersion
                // against the endpoint's restorable versions, and the session is started with it.
                var v = CmcClientProvider.UiFunctions.GetRestorableVersions(endpointIdentifier.EndpointId, backupLocation)
                    .FirstOrDefault(x => x.Version == startGranularRestoreSessionDetails.BackupVersion);

                var sessionId = CmcClientProvider.UiFunctions.StartFileBrowsingSession(backupLocation, v.RealmId, endpointIdentifier.EndpointId, startGranularRestoreSessionDetails.BackupVersion);

                // SessionStatus is Success whenever this point is reached. Failures surface only
                // through the catch and the generic failure reply.
                var startGranularRestoreSessionResponse = new EndpointManagerStartGranularRestoreSessionResponse
                {
                    SessionId = sessionId,
                    SessionStatus = GranularRestoreSessionStatus.Success
                };

                var result = InvokeSDKCall(
                    () => endpointSdkProvider.SocketReplies.ReplyToStartGranularRestoreSession(instructionContext, startGranularRestoreSessionResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnStartGranularRestoreSession", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Starts a backup on each listed endpoint in turn and replies with no payload once all
        /// have started. A throw on one endpoint leaves the earlier ones started and sends a
        /// failure reply.
        /// </summary>
        public void SocketClient_OnStartBackups(InstructionContext instructionContext, EndpointManagerStartBackupDetails startBackupDetails)
        {
            try
            {
                if (startBackupDetails == null)
                {
                    throw new ArgumentNullException(nameof(startBackupDetails));
                }

                foreach (var endpointIdentifier in startBackupDetails.EndpointIdentifiers)
                {
                    CmcClientProvider.UiFunctions.StartBackup(endpointIdentifier.CustomerEntityId, endpointIdentifier.EndpointId, true);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToStartBackups(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnStartBackups", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Saves each backup policy in the request and reports one result per policy.
        /// BackupPolicies must be non-null, or the check below throws and a failure reply is sent.
        /// </summary>
        public void SocketClient_OnSetBackupPolicies(InstructionContext instructionContext, EndpointManagerSetBackupPolicyDetails setBackupPolicyDetails)
        {
            try
            {
                if (setBackupPolicyDetails == null || setBackupPolicyDetails.BackupPolicies == null)
                {
                    throw new ArgumentNullException(nameof(setBackupPolicyDetails));
                }

                // CmcMapper turns the request into internal EndpointPolicy objects. Each carries
                // the EntityId used below for the per-customer lookups and default handling.
                var endpointPolicyList = CmcMapper.ToEndpointPolicyList(setBackupPolicyDetails);

                var setBackupPoliciesResponse = new EndpointManagerSetBackupPoliciesResponse()
                {
                    SetBackupPolicyResponseResults = new List<SetBackupPolicyResponseResult>()
                };

                foreach (var endpointPolicy in endpointPolicyList)
                {
                    //before we update the policy, see if we have any policies. if we don't, we want the newly created one to become the default
                    var policies = CmcClientProvider.UiFunctions.ListPolicies(endpointPolicy.EntityId, null);
                    // The check runs per policy, in loop order. Two new policies for a customer
                    // that had none give default status to the first and not the second, because
                    // the first is already saved when the second is checked.
                    var becomeDefault = (policies.Count == 0);
                    var policyId = CmcClientProvider.UiFunctions.UpdatePolicy(endpointPolicy);

                    // A null id means the save failed. In that case no default is set, and the
                    // result below is Failure with a null BackupPolicyId.
                    if (policyId != null && becomeDefault)
                    {
                        CmcClientProvider.UiFunctions.SetDefaultPolicy(endpointPolicy.EntityId, policyId);
                    }

                    var backupPolicyIdentifier = new BackupPolicyIdentifier
                    {
                        BackupPolicyId = policyId,
                        CustomerEntityId = endpointPolicy.EntityId
                    };

                    var result = new SetBackupPolicyResponseResult
                    {
                        BackupPolicyIdentifier = backupPolicyIdentifier,
                        SetBackupPolicyResult = policyId != null ? SetBackupPolicyResult.Success : SetBackupPolicyResult.Failure
                    };

                    setBackupPoliciesResponse.SetBackupPolicyResponseResults.Add(result);
                }

                var response = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToSetBackupPolicies(instructionContext, setBackupPoliciesResponse));

                LogCMCResult(response);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnSetBackupPolicies", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Lists the endpoints with restorable backups for one customer, passing IsUnconfigured
        /// through to the query. Each detail record is converted into the reply's restorable
        /// details.
        /// </summary>
        public void SocketClient_OnRetrieveRestorableEndpoints(InstructionContext instructionContext, EndpointManagerRetrieveRestorableEndpointDetails retrieveRestorableEndpointDetails)
        {
            try
            {
                if (retrieveRestorableEndpointDetails == null)
                {
                    throw new ArgumentNullException(nameof(retrieveRestorableEndpointDetails));
                }

                var restorableEndpoints = CmcClientProvider.UiFunctions.GetRestorableEndpoints(retrieveRestorableEndpointDetails.CustomerEntityId, retrieveRestorableEndpointDetails.IsUnconfigured);

                var restorableEndpointsResponse = new EndpointManagerRetrieveRestorableEndpointsResponse
                {
                    EndpointAgents = new List<EndpointAgentRestorableDetails>()
                };

                foreach (var detail in restorableEndpoints.RestorableEndpointDetails)
                {
                    // A null Version becomes an empty string. The time zone fields come from this
                    // process's local zone, not the endpoint's. BaseUtcOffset is the standard
                    // offset without daylight saving, so UTC+05:30 gives 330 minutes and UTC-05:00
                    // gives -300, stored as Int16.
                    var endpointAgentRestorableDetails = new EndpointAgentRestorableDetails
                    {
                        Id = detail.EndpointId,
                        Version = detail.Version ?? "",
                        Name = detail.EndpointName,
                        LatestBackupTime = detail.LatestVersion,
                        BackupLocationId = detail.BackupLocationId,
                        GroupLabelDescription = detail.GroupLabelName,
                        BackupLocationDescription = detail.BackupLocationName,
                        ConnectionStatus = detail.IsConnected ? EndpointAgentConnectionStatus.Connected : EndpointAgentConnectionStatus.Disconnected,
                        Disabled = detail.IsDisabled,
                        TimezoneId = TimeZoneInfo.Local.Id,
                        TimezoneOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes)
                    };

                    restorableEndpointsResponse.EndpointAgents.Add(endpointAgentRestorableDetails);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToRetrieveRestorableEndpoints(instructionContext, restorableEndpointsResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveRestorableEndpoints", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        public void SocketClient_OnRetrieveInstallationDetails(InstructionContext instructionContext)
        {
        }

        /// <summary>
        /// Tells the caller only whether a configuration backup location has been set. A null or
        /// empty stored value gives false, and the location itself is never sent.
        /// </summary>
        public void SocketClient_OnRetrieveInstallationConfiguration(InstructionContext instructionContext)
        {
            try
            {
                // Reads the location that the configure-installation handler below stores with
                // UpdateConfigBackupLocation.
                var configBackupLocation = CmcClientProvider.UiFunctions.GetConfigBackupLocation();

                var installationConfigResponse = new EndpointManagerRetrieveInstallationConfigurationResponse
                {
                    ConfigurationStorageLocationSet = !string.IsNullOrEmpty(configBackupLocation)
                };

                var result = InvokeSDKCall(
                    () => endpointSdkProvider.SocketReplies.ReplyToRetrieveInstallationConfiguration(instructionContext, installationConfigResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveInstallationConfiguration", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Lists the subdirectories of one directory within a granular restore session, sorted by
        /// name. Each entry carries flags saying whether it has files or child directories.
        /// </summary>
        public void SocketClient_OnRetrieveGranularRestoreDirectories(InstructionContext instructionContext, EndpointManagerRetrieveGranularRestoreDirectoryDetails retrieveGranularRestoreDirectoryDetails)
        {
            try
            {
                if (retrieveGranularRestoreDirectoryDetails == null)
                {
                    throw new ArgumentNullException(nameof(retrieveGranularRestoreDirectoryDetails));
                }

                var retrieveGranularRestoreDirectoriesResponse = new EndpointManagerRetrieveGranularRestoreDirectoriesResponse
                {
                    Directories = new List<GranularRestoreDirectory>()
                };

                // No search term is passed, so the directory is listed unfiltered, and
                // non-directory entries are dropped in the loop below.
                var files = CmcClientProvider.UiFunctions.ListFileBrowsingFilesInFolder(retrieveGranularRestoreDirectoryDetails.SessionId, retrieveGranularRestoreDirectoryDetails.ParentDirectoryId, null, true);

                // A null list is answered with a failure reply and an early return, as in the file
                // filter handler.
                if (files == null)
                {
                    ReplyWithFailure(instructionContext);
                    return;
                }

                files = files.OrderBy(x => x.FileName).ToList();

                foreach (var file in files)
                {
                    if (file.IsDirectory())
                    {
                        // The cast requires every directory entry to be a DirectoryInfoNtfs. Any
                        // other type throws InvalidCastException into the catch, which replaces
                        // the whole listing with a failure reply.
                        var directory = (DirectoryInfoNtfs)file;
                        // DirectoryFullPath is filled with the same FileName value as
                        // DirectoryName. ParentDirectoryId is copied from the request.
                        var granularRestoreDirectory = new GranularRestoreDirectory()
                        {
                            DirectoryId = file.Id,
                            DirectoryName = file.FileName,
                            HasFiles = directory.HasFiles,
                            DirectoryFullPath = file.FileName,
                            HasChildDirectories = directory.HasChildDirectories,
                            ParentDirectoryId = retrieveGranularRestoreDirectoryDetails.ParentDirectoryId
                        };

                        retrieveGranularRestoreDirectoriesResponse.Directories.Add(granularRestoreDirectory);
                    }
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToRetrieveGranularRestoreDirectories(instructionContext, retrieveGranularRestoreDirectoriesResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveGranularRestoreDirectories", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Returns backup policies with their default flag, location name and endpoint count. It
        /// returns either one policy by id or all policies of the listed customers. The details are
        /// not null-checked, so a null object throws inside the try and becomes a failure reply.
        /// </summary>
        public void SocketClient_OnRetrieveBackupPolicies(InstructionContext instructionContext, EndpointManagerRetrieveBackupPolicyDetails retrieveBackupPolicyDetails)
        {
            try
            {
                var backupPolicies = new List<EndpointPolicy>();
                var customerDefaults = new Dictionary<string, string>();

                // With a policy id, only the first customer entity id is used. If that list is
                // empty, FirstOrDefault gives null, and null is what the lookups receive.
                if (!string.IsNullOrEmpty(retrieveBackupPolicyDetails.BackupPolicyId))
                {
                    // only retrieve a specific policy if the id is provided
                    var customer = retrieveBackupPolicyDetails.CustomerEntityIds.FirstOrDefault();
                    var defaultPolicyId = CmcClientProvider.UiFunctions.GetDefaultPolicyId(customer);
                    backupPolicies = CmcClientProvider.UiFunctions.ListPolicies(customer, retrieveBackupPolicyDetails.BackupPolicyId);
                    // Recording the customer's default id here is what the loop below depends on.
                    // Every policy's EntityId must already be a key of customerDefaults when the
                    // loop reads it.
                    customerDefaults[customer] = defaultPolicyId;
                }
                else
                {
                    // otherwise, retrieve all customers' policies
                    foreach (var customerEntityId in retrieveBackupPolicyDetails.CustomerEntityIds)
                    {
                        var policies = CmcClientProvider.UiFunctions.ListPolicies(customerEntityId, null);
                        // Customers whose ListPolicies returns null are skipped and get no entry
                        // in customerDefaults.
                        if (policies != null)
                        {
                            backupPolicies.AddRange(policies);
                            var defaultPolicyId = CmcClientProvider.UiFunctions.GetDefaultPolicyId(customerEntityId);
                            customerDefaults[customerEntityId] = defaultPolicyId;
                        }
                    }
                }

                var returnPolicies = new List<BackupPolicyEndpointGroup>();

                foreach (var policy in backupPolicies)
                {
                    // The indexer throws KeyNotFoundException if a policy's EntityId was not
                    // recorded above. The catch then sends a failure reply for the whole request.
                    var defaultPolicyId = customerDefaults[policy.EntityId];

                    // A positive BandwidthThrottleValue is divided by 1000, so 2500 becomes 2.5,
                    // while zero or a negative value gives 0. IsDefault compares the policy id
                    // with its customer's default id, and BackupType is always VssBackup.
                    var safeBackupPolicy = new SafeBackupPolicy()
                    {
                        Name = policy.Name,
                        BackupPolicyId = policy.Id,
                        CustomerEntityId = policy.EntityId,
                        BackupType = BackupPolicyBackupType.VssBackup,
                        BackupSchedule = policy.BackupSchedule,
                        IsDefault = policy.Id == defaultPolicyId,
                        BackupLocationId = policy.BackupLocationId,
                        ThrottleBandwidth = policy.BandwidthThrottle,
                        LimitBackupTimeWindow = policy.BackupLimitTime,
                        LimitBackupTimeEnd = policy.BackupLimitTimeEnd,
                        PrimaryRetentionDays = policy.RetentionPolicyValue,
                        PrimaryRetentionEnabled = policy.RetentionPolicy,
                        LimitBackupTimeStart = policy.BackupLimitTimeStart,
                        BackupDirectories = CmcMapper.ToBackupPolicyIncludedDirectoryList(policy.IncludedDirectoryList),
                        ThrottleBandwidthMbps = policy.BandwidthThrottleValue > 0 ? (policy.BandwidthThrottleValue / 1000d) : 0,
                        WarnOverdueBackup = policy.WarnOverdueBackup,
                        WarnSkippedCompOrEnc = policy.WarnSkippedCompOrEnc,
                        WarnMissingDirectory = policy.WarnMissingDirectory,
                        WarnSkippedSparseFiles = policy.WarnSkippedSparseFiles
                    };

                    // If no location is found, BackupLocationName stays unset, but the policy is
                    // still returned.
                    var backupLocation = CmcClientProvider.UiFunctions.GetBackupLocation(policy.EntityId, policy.BackupLocationId, false);

                    if (backupLocation != null)
                    {
                        safeBackupPolicy.BackupLocationName = backupLocation.Name;
                    }

                    // One count query runs per policy, and its result becomes NumberOfEndpoints
                    // for that policy.
                    var endpointCount = CmcClientProvider.UiFunctions.GetPolicyEndpointCount(policy.EntityId, policy.Id);

                    var returnPolicy = new BackupPolicyEndpointGroup()
                    {
                        Policy = safeBackupPolicy,
                        NumberOfEndpoints = endpointCount
                    };

                    returnPolicies.Add(returnPolicy);
                }

                var retrieveBackupPoliciesResponse = new EndpointManagerRetrieveBackupPoliciesResponse
                {
                    Policies = returnPolicies
                };

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToRetrieveBackupPolicies(instructionContext, retrieveBackupPoliciesResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveBackupPolicies", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Groups one customer's backup locations with the policies that use them. For each
        /// location it returns the policy ids and the total endpoint count across those policies,
        /// plus a map of policy ids to names. The details are not null-checked.
        /// </summary>
        public void SocketClient_OnRetrieveBackupLocations(InstructionContext instructionContext, EndpointManagerRetrieveBackupLocationDetails retrieveBackupLocationDetails)
        {
            try
            {
                var policies = CmcClientProvider.UiFunctions.ListPolicies(retrieveBackupLocationDetails.CustomerEntityId, null);
                var backupLocations = CmcClientProvider.UiFunctions.ListBackupLocations(retrieveBackupLocationDetails.CustomerEntityId, false);

                var policyDict = new Dictionary<string, string>();

                var backupLocationEndpointPolicyGroups = new List<BackupLocationEndpointPolicyGroup>();

                // A null location list yields an empty group list and an empty policy map, but
                // still a normal reply.
                if (backupLocations != null)
                {
                    foreach (var backupLocation in backupLocations)
                    {
                        // Policies match a location by BackupLocationId. A policy whose location
                        // is not in the list appears in neither the groups nor policyDict.
                        var policiesForLocation = policies.Where(x => x.BackupLocationId == backupLocation.Id);
                        var numberOfEndpoints = 0;

                        var policyIds = new List<string>();
                        foreach (var policy in policiesForLocation)
                        {
                            // policyDict collects names across all locations, keyed by policy id.
                            // The indexer overwrites rather than throws if an id repeats.
                            policyDict[policy.Id] = policy.Name;
                            policyIds.Add(policy.Id);

                            // Counts add up over the location's policies, so policies with 3 and 5
                            // endpoints give NumberOfEndpoints 8. A location with no policies
                            // reports 0 and an empty id list.
                            numberOfEndpoints += CmcClientProvider.UiFunctions.GetPolicyEndpointCount(policy.EntityId, policy.Id);
                        }

                        var backupLocationIdentifier = new BackupLocationIdentifier
                        {
                            BackupLocationId = backupLocation.Id,
                            CustomerEntityId = backupLocation.EntityId
                        };

                        var backupLocationEndpointPolicyGroup = new BackupLocationEndpointPolicyGroup()
                        {
                            PolicyIds = policyIds,
                            NumberOfEndpoints = numberOfEndpoints,
                            Description = backupLocation.Name,
                            BackupLocationIdentifier = backupLocationIdentifier
                        };

                        backupLocationEndpointPolicyGroups.Add(backupLocationEndpointPolicyGroup);
                    }
                }

                var retrieveBackupLocationsResponse = new EndpointManagerRetrieveBackupLocationsResponse
                {
                    BackupLocationDetails = backupLocationEndpointPolicyGroups,
                    Policies = policyDict
                };

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToRetrieveBackupLocations(instructionContext, retrieveBackupLocationsResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveBackupLocations", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Maps the request into internal error report details and asks UiFunctions to generate the
        /// reports. The reply carries no payload.
        /// </summary>
        public void SocketClient_OnGenerateAndSendErrorReports(InstructionContext instructionContext, EndpointManagerGenerateAndSendErrorReportDetails generateAndSendErrorReportDetails)
        {
            try
            {
                if (generateAndSendErrorReportDetails == null)
                {
                    throw new ArgumentNullException(nameof(generateAndSendErrorReportDetails));
                }

                // GenerateAndSendErrorReportDetailsMapper does the conversion from the socket
                // details to the list that GenerateErrorReport takes.
                var errorReportDetailsList = GenerateAndSendErrorReportDetailsMapper.ToErrorReportDetailsList(generateAndSendErrorReportDetails);

                CmcClientProvider.UiFunctions.GenerateErrorReport(errorReportDetailsList);

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToGenerateAndSendErrorReports(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnGenerateAndSendErrorReports", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Ends each listed file browsing session in turn and replies with no payload. A throw on
        /// one session stops the loop, so the later sessions are not ended by this call, and a
        /// failure reply is sent.
        /// </summary>
        public void SocketClient_OnEndGranularRestoreSession(InstructionContext instructionContext, EndpointManagerEndGranularRestoreSessionDetails endGranularRestoreSessionDetails)
        {
            try
            {
                if (endGranularRestoreSessionDetails == null)
                {
                    throw new ArgumentNullException(nameof(endGranularRestoreSessionDetails));
                }

                foreach (var sessionId in endGranularRestoreSessionDetails.SessionIds)
                {
                    CmcClientProvider.UiFunctions.EndFileBrowsingSession(sessionId);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToEndGranularRestoreSession(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnEndGranularRestoreSession", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Handles endpoint deletion by unapproving each endpoint through UnapproveEndpoint and
        /// reporting one result per endpoint. Both the details and its EndpointIdentifiers must be
        /// non-null.
        /// </summary>
        public void SocketClient_OnDeleteEndpoints(InstructionContext instructionContext, EndpointManagerDeleteEndpointDetails deleteEndpointDetails)
        {
            try
            {
                if (deleteEndpointDetails == null || deleteEndpointDetails.EndpointIdentifiers == null)
                {
                    throw new ArgumentNullException(nameof(deleteEndpointDetails));
                }

                var deleteEndpointsResponse = new EndpointManagerDeleteEndpointsResponse
                {
                    DeleteEndpointResponseResults = new List<DeleteEndpointResponseResult>()
                };

                foreach (var endpointIdentifier in deleteEndpointDetails.EndpointIdentifiers)
                {
                    var success = CmcClientProvider.UiFunctions.UnapproveEndpoint(endpointIdentifier.EndpointId, endpointIdentifier.CustomerEntityId);

                    var deleteEndpointResponseResult = new DeleteEndpointResponseResult
                    {
                        EndpointIdentifier = endpointIdentifier,
                        DeleteEndpointResult = success ? DeleteEndpointResult.Success : DeleteEndpointResult.Failure
                    };

                    deleteEndpointsResponse.DeleteEndpointResponseResults.Add(deleteEndpointResponseResult);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToDeleteEndpoints(instructionContext, deleteEndpointsResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnDeleteEndpoints", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Deletes each listed policy for its customer and reports one result per policy. A null
        /// identifier list is rejected like a null details object.
        /// </summary>
        public void SocketClient_OnDeleteBackupPolicies(InstructionContext instructionContext, EndpointManagerDeleteBackupPolicyDetails deleteBackupPolicyDetails)
        {
            try
            {
                if (deleteBackupPolicyDetails == null || deleteBackupPolicyDetails.BackupPolicyIdentifiers == null)
                {
                    throw new ArgumentNullException(nameof(deleteBackupPolicyDetails));
                }

                var deleteBackupPoliciesResponse = new EndpointManagerDeleteBackupPoliciesResponse
                {
                    DeleteBackupPolicyResponseResults = new List<DeleteBackupPolicyResponseResult>()
                };

                foreach (var backupPolicyIdentifier in deleteBackupPolicyDetails.BackupPolicyIdentifiers)
                {
                    var success = CmcClientProvider.UiFunctions.DeletePolicy(backupPolicyIdentifier.CustomerEntityId, backupPolicyIdentifier.BackupPolicyId);

                    var deleteBackupPolicyResponseResult = new DeleteBackupPolicyResponseResult
                    {
                        BackupPolicyIdentifier = backupPolicyIdentifier,
                        DeleteBackupPolicyResult = success ? DeleteBackupPolicyResult.Success : DeleteBackupPolicyResult.Failure
                    };

                    deleteBackupPoliciesResponse.DeleteBackupPolicyResponseResults.Add(deleteBackupPolicyResponseResult);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToDeleteBackupPolicies(instructionContext, deleteBackupPoliciesResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnDeleteBackupPolicies", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Aborts one job on one endpoint, identified by customer entity id, endpoint id and job
        /// id. There is no null check, so a null details object or identifier throws
        /// NullReferenceException inside the try and becomes a failure reply.
        /// </summary>
        public void SocketClient_OnAbortJob(InstructionContext instructionContext, EndpointManagerAbortJobDetails abortJobDetails)
        {
            try
            {
                CmcClientProvider.UiFunctions.AbortJob(abortJobDetails.EndpointIdentifier.CustomerEntityId, abortJobDetails.EndpointIdentifier.EndpointId, abortJobDetails.JobId);

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToAbortJob(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnAbortJob", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Saves an Azure backup location after decrypting the AccountKey in its connection string.
        /// The reply reports the new location id or why the location could not be saved.
        /// </summary>
        public void SocketClient_OnSetBackupLocation(InstructionContext instructionContext, EndpointManagerSetBackupLocationDetails setBackupLocationDetails)
        {
            try
            {
                if (setBackupLocationDetails == null || setBackupLocationDetails.BackupLocation == null)
                {
                    throw new ArgumentNullException(nameof(setBackupLocationDetails));
                }

                // The connection string is trimmed, parsed, given the decrypted AccountKey and
                // rebuilt, all in place on the details object, because ToAzureBackupLocation reads
                // it from there.
                setBackupLocationDetails.BackupLocation.ConnectionString = setBackupLocationDetails.BackupLocation.ConnectionString.Trim();
                var ccs = new AzureConnectionString(setBackupLocationDetails.BackupLocation.ConnectionString);
                var encryptedAccountKey = ccs.GetParameterValue("AccountKey");
                var unencryptedAccountKey = CmcClientProvider.GetInstance().DecryptString(encryptedAccountKey);
                ccs.UpdateParameterValue("AccountKey", unencryptedAccountKey);
                setBackupLocationDetails.BackupLocation.ConnectionString = ccs.ToString();

                // The mapped location keeps the decrypted connection string, while the request
                // object has it blanked on the next step.
                var azureBackupLocation = CmcMapper.ToAzureBackupLocation(setBackupLocationDetails);

                //clear the connection string so it doesn't end up in logs
                setBackupLocationDetails.BackupLocation.ConnectionString = string.Empty;

                // Stays null unless UpdateBackupLocation returns an id. The response is built
                // first so that the exists case below can still reply with the customer entity id,
                // without a location id.
                var backupLocationId = (string)null;

                var setBackupLocationResponse = new EndpointManagerSetBackupLocationResponse
                {
                    BackupLocationIdentifier = new BackupLocationIdentifier
                    {
                        CustomerEntityId = azureBackupLocation.EntityId
                    }
                };

                // Only BackupLocationAlreadyExistsException is handled here, and it becomes the
                // AzureAccountExists result. Any other exception from the update falls through to
                // the outer catch and the generic failure reply.
                try
                {
                    backupLocationId = CmcClientProvider.UiFunctions.UpdateBackupLocation(azureBackupLocation);
                    setBackupLocationResponse.BackupLocationIdentifier.BackupLocationId = backupLocationId;
                    // A null id from the update is reported as Failure rather than thrown.
                    setBackupLocationResponse.SetBackupLocationResult = backupLocationId != null ? SetBackupLocationResult.Success : SetBackupLocationResult.Failure;
                }
                catch (BackupLocationAlreadyExistsException)
                {
                    setBackupLocationResponse.SetBackupLocationResult = SetBackupLocationResult.AzureAccountExists;
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToSetBackupLocation(instructionContext, setBackupLocationResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnSetBackupLocation", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Approves endpoints in parallel and replies with the ids of endpoints that replaced
        /// another endpoint. Approvals that returned no endpoint info are marked as failed to
        /// assign once the reply has been sent.
        /// </summary>
        public void SocketClient_OnApproveEndpoints(InstructionContext instructionContext, EndpointManagerApproveEndpointDetails approveEndpointDetails)
        {
            try
            {
                if (approveEndpointDetails == null)
                {
                    throw new ArgumentNullException(nameof(approveEndpointDetails));
                }

                var approveEndpointResponse = new EndpointManagerApproveEndpointResponse
                {
                    ReplaceEndpointIds = new List<string>()
                };

                // Several workers add to this at once, so a concurrent collection is used instead
                // of a List.
                var failedEndpointApproval = new ConcurrentBag<string>();

                // At most four approvals run at the same time. With ten identifiers, the rest wait
                // for a free slot.
                var poOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = 4
                };

                // Parallel.ForEach returns only after every approval has finished, so the response
                // and the failure bag are complete before the reply. If any approval throws, the
                // exceptions surface as an AggregateException and the catch sends a failure reply
                // instead.
                Parallel.ForEach(approveEndpointDetails.ApproveEndpointIdentifiers, poOptions, endpointIdentifier =>
                {
                    ApproveEndpoint(endpointIdentifier, approveEndpointResponse, failedEndpointApproval);
                });

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToApproveEndpoints(instructionContext, approveEndpointResponse));

                LogCMCResult(result);

                // Marking runs after the reply, and only when at least one approval returned no
                // endpoint info.
                if (failedEndpointApproval.Any())
                {
                    CmcClientProvider.UiFunctions.MarkEndpointsFailedToAssign(failedEndpointApproval.ToList());
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnApproveEndpoints", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Assigns each endpoint the policy paired with it. Only the policy id and endpoint id are
        /// passed, not the customer entity id. The reply carries no payload, and a throw mid-loop
        /// leaves earlier assignments in place.
        /// </summary>
        public void SocketClient_OnAssignBackupPolicies(InstructionContext instructionContext, EndpointManagerAssignBackupPolicyDetails assignBackupPolicyDetails)
        {
            try
            {
                if (assignBackupPolicyDetails == null)
                {
                    throw new ArgumentNullException(nameof(assignBackupPolicyDetails));
                }

                foreach (var endpointIdentifier in assignBackupPolicyDetails.AssignBackupPolicyIdentifiers)
                {
                    // Each entry pairs an endpoint identifier, the Key, with a backup policy
                    // identifier, the Value.
                    var endpoint = endpointIdentifier.Key;
                    CmcClientProvider.UiFunctions.AssignPolicy(endpointIdentifier.Value.BackupPolicyId, endpoint.EndpointId);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToAssignBackupPolicies(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnAssignBackupPolicies", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        public void SocketClient_OnChangeDefaultBackupPolicies(InstructionContext instructionContext, EndpointManagerChangeDefaultBackupPolicyDetails changeDefaultBackupPolicyDetails)
        {
        }

        /// <summary>
        /// Stores the configuration backup location, given as an Azure connection string in
        /// BackupPath, after decrypting whichever credential it carries.
        /// </summary>
        public void SocketClient_OnConfigureInstallation(InstructionContext instructionContext, EndpointManagerConfigureInstallationDetails configureInstallationDetails)
        {
            try
            {
                // An empty BackupPath is rejected with the same exception as a null details
                // object.
                if (configureInstallationDetails == null || string.IsNullOrEmpty(configureInstallationDetails.BackupPath))
                {
                    throw new ArgumentNullException(nameof(configureInstallationDetails));
                }

                var cmcClientProvider = CmcClientProvider.GetInstance();

                configureInstallationDetails.BackupPath = configureInstallationDetails.BackupPath.Trim();

                var ccs = new AzureConnectionString(configureInstallationDetails.BackupPath);
                var encryptedAccountKey = ccs.GetParameterValue("AccountKey");
                var sharedAccessSignature = ccs.GetParameterValue("SharedAccessSignature");

                // An AccountKey takes precedence. Only when it is absent or empty is the
                // SharedAccessSignature considered, and with neither, the string is stored as
                // parsed.
                if (!string.IsNullOrEmpty(encryptedAccountKey))
                {
                    var unencryptedAccountKey = cmcClientProvider.DecryptString(encryptedAccountKey);
                    ccs.UpdateParameterValue("AccountKey", unencryptedAccountKey);
                }
                else if (!string.IsNullOrEmpty(sharedAccessSignature))
                {
                    // Only the signature part of the SAS is decrypted. It is extracted, decrypted
                    // and substituted back into the SAS text, where Replace swaps every occurrence
                    // of the encrypted value. The rebuilt SAS then goes back into the connection
                    // string.
                    var encryptedSignature = Utilities.GetSignatureFromSharedAccessSignature(sharedAccessSignature);
                    var signature = cmcClientProvider.DecryptString(encryptedSignature);
                    sharedAccessSignature = sharedAccessSignature.Replace(encryptedSignature, signature);
                    ccs.UpdateParameterValue("SharedAccessSignature", sharedAccessSignature);
                }

                // An empty rebuilt string is not stored, yet the handler still replies as if it
                // succeeded.
                if (!string.IsNullOrEmpty(ccs.ToString()))
                {
                    CmcClientProvider.UiFunctions.UpdateConfigBackupLocation(ccs.ToString());
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToConfigureInstallation(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnConfigureInstallation", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Gives consent for a start-from-scratch repair of one endpoint. The details object itself
        /// is not null-checked, so a null one throws NullReferenceException on first access and a
        /// failure reply follows.
        /// </summary>
        public void SocketClient_OnConsentToStartFromScratch(InstructionContext instructionContext, EndpointManagerConsentToStartFromScratchDetails consentToStartFromScratchDetails)
        {
            try
            {
                if (consentToStartFromScratchDetails.EndpointIdentifier == null)
                {
                    throw new ArgumentNullException("EndpointIdentifier");
                }

                CmcClientProvider.UiFunctions.StartFromScratchRepair(consentToStartFromScratchDetails.EndpointIdentifier.CustomerEntityId, consentToStartFromScratchDetails.EndpointIdentifier.EndpointId);

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToConsentToStartFromScratch(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnConsentToStartFromScratch", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Creates a directory on an endpoint and replies with its full path. A result other than
        /// Success is turned into an exception, so the catch sends a failure reply.
        /// </summary>
        public void SocketClient_OnCreateDirectory(InstructionContext instructionContext, EndpointManagerCreateDirectoryDetails createDirectoryDetails)
        {
            try
            {
                //make sure we are dealing with a directory with a trailing slash

                var trailingSlashCharacter = Path.DirectorySeparatorChar;
                // The check first tries the platform separator, then the alternate one. The
                // platform separator is appended only when the path ends with neither. On Windows,
                // for example, "D:^Data" becomes "D:^Data\" while "D:/Data/" stays as it is.
                if (createDirectoryDetails.ParentDirectory.EndsWith(trailingSlashCharacter.ToString()) == false)
                {
                    trailingSlashCharacter = Path.AltDirectorySeparatorChar;
                    if (createDirectoryDetails.ParentDirectory.EndsWith(trailingSlashCharacter.ToString()) == false)
                    {
                        createDirectoryDetails.ParentDirectory = createDirectoryDetails.ParentDirectory + Path.DirectorySeparatorChar;
                    }
                }

                // Carets are turned into backslashes after the separator check, so "D:^Data" ends
                // up as "D:\Data\".
                createDirectoryDetails.ParentDirectory = createDirectoryDetails.ParentDirectory.Replace("^", "\\");

                var endpointIdentifer = createDirectoryDetails.EndpointIdentifier;

                var newFolderResult = CmcClientProvider.UiFunctions.CreateDirectory(endpointIdentifer.EndpointId, createDirectoryDetails.ParentDirectory, createDirectoryDetails.DirectoryName);

                if (newFolderResult != CreateNewFolderResult.Success)
                {
                    throw new Exception(string.Format("Failed to create directory. Result: {0}", newFolderResult));
                }

                // Path.Combine joins the adjusted parent with the new name, so "D:\Data\" and
                // "Reports" give "D:\Data\Reports".
                var newPath = Path.Combine(createDirectoryDetails.ParentDirectory, createDirectoryDetails.DirectoryName);
                var newFolderResponse = new EndpointManagerCreateDirectoryResponse
                {
                    DirectoryPath = newPath
                };

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToCreateDirectory(instructionContext, newFolderResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnCreateDirectory", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Deletes the backup data of each listed endpoint and reports one result per endpoint.
        /// FollowUpWithEndpointDeletion is passed unchanged to every call.
        /// </summary>
        public void SocketClient_OnDeleteBackupData(InstructionContext instructionContext, EndpointManagerDeleteBackupDataDetails deleteBackupDataDetails)
        {
            try
            {
                if (deleteBackupDataDetails == null || deleteBackupDataDetails.EndpointIdentifiers == null)
                {
                    throw new ArgumentNullException(nameof(deleteBackupDataDetails));
                }

                var deleteBackupDataResponseResultList = new List<DeleteBackupDataResponseResult>();

                foreach (var endpointIdentifier in deleteBackupDataDetails.EndpointIdentifiers)
                {
                    var success = CmcClientProvider.UiFunctions.DeleteEndpointData(endpointIdentifier.EndpointId, endpointIdentifier.CustomerEntityId, deleteBackupDataDetails.FollowUpWithEndpointDeletion);

                    var result = new DeleteBackupDataResponseResult
                    {
                        EndpointIdentifier = endpointIdentifier,
                        DeleteBackupDataResult = success ? DeleteBackupDataResult.Success : DeleteBackupDataResult.Failure
                    };

                    deleteBackupDataResponseResultList.Add(result);
                }

                var deleteBackupDataResponse = new EndpointManagerDeleteBackupDataResponse()
                {
                    DeleteBackupDataResponseResults = deleteBackupDataResponseResultList
                };

                var result2 = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToDeleteBackupData(instructionContext, deleteBackupDataResponse));

                LogCMCResult(result2);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnDeleteBackupData", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Deletes each listed backup location for its customer and reports one result per
        /// location. Both the details and its identifier list must be non-null.
        /// </summary>
        public void SocketClient_OnDeleteBackupLocations(InstructionContext instructionContext, EndpointManagerDeleteBackupLocationDetails deleteBackupLocationDetails)
        {
            try
            {
                if (deleteBackupLocationDetails == null || deleteBackupLocationDetails.BackupLocationIdentifiers == null)
                {
                    throw new ArgumentNullException(nameof(deleteBackupLocationDetails));
                }

                var deleteBackupLocationsResponse = new EndpointManagerDeleteBackupLocationsResponse
                {
                    DeleteBackupLocationResponseResults = new List<DeleteBackupLocationResponseResult>()
                };

                foreach (var backupLocationIdentifier in deleteBackupLocationDetails.BackupLocationIdentifiers)
                {
                    var success = CmcClientProvider.UiFunctions.DeleteBackupLocation(backupLocationIdentifier.CustomerEntityId, backupLocationIdentifier.BackupLocationId);

                    var deleteBackupLocationResponseResult = new DeleteBackupLocationResponseResult
                    {
                        BackupLocationIdentifier = backupLocationIdentifier,
                        DeleteBackupLocationResult = success ? DeleteBackupLocationResult.Success : DeleteBackupLocationResult.Failure
                    };

                    deleteBackupLocationsResponse.DeleteBackupLocationResponseResults.Add(deleteBackupLocationResponseResult);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToDeleteBackupLocations(instructionContext, deleteBackupLocationsResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnDeleteBackupLocations", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Pushes pending storage history entries through the provider's Reporting component and
        /// replies with no payload. A false return is turned into an exception, so the caller gets
        /// a failure reply instead.
        /// </summary>
        public void SocketClient_OnRequestStorageUsageUpdate(InstructionContext instructionContext)
        {
            try
            {
                var successSending = CmcClientProvider.GetInstance().Reporting.SendPendingStorageHistoryEntries();

                if (!successSending)
                {
                    throw new Exception("Failed to send pending storage history entries.");
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToRequestStorageUsageUpdate(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRequestStorageUsageUpdate", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Lists the entries under ParentDirectory on an endpoint, passing IgnoreHiddenOrSystem
        /// through, and maps them into the reply. Parent is set afterwards from the request,
        /// because the mapper sees only the listing.
        /// </summary>
        public void SocketClient_OnRetrieveDirectoryList(InstructionContext instructionContext, EndpointManagerRetrieveDirectoryListDetails retrieveDirectoryListDetails)
        {
            try
            {
                var endpointIdentifer = retrieveDirectoryListDetails.EndpointIdentifier;
                var directoryDetails = CmcClientProvider.UiFunctions.ListDirectory(endpointIdentifer.EndpointId, retrieveDirectoryListDetails.ParentDirectory, retrieveDirectoryListDetails.IgnoreHiddenOrSystem);

                var retrieveDirectoryListResponse = DirectoryListResponseMapper.ToDirectoryListResponse(directoryDetails);
                retrieveDirectoryListResponse.Parent = retrieveDirectoryListDetails.ParentDirectory;

                var result = InvokeSDKCall(
                    () => endpointSdkProvider.SocketReplies.ReplyToRetrieveDirectoryList(instructionContext, retrieveDirectoryListResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveDirectoryList", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Lists an endpoint's drives and maps them to the reply's drive info list. There is no
        /// null check, so null details throw inside the try and become a failure reply.
        /// </summary>
        public void SocketClient_OnRetrieveDriveList(InstructionContext instructionContext, EndpointManagerRetrieveDriveListDetails retrieveDriveListDetails)
        {
            try
            {
                var driveDetails = CmcClientProvider.UiFunctions.GetDriveList(retrieveDriveListDetails.EndpointIdentifier.EndpointId);

                var driveListResponse = new EndpointManagerRetrieveDriveListResponse
                {
                    Drives = DriveInfoMapper.ToLannotoDriveInfoList(driveDetails)
                };

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToRetrieveDriveList(instructionContext, driveListResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveDriveList", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Builds the error report for one job, taken from the stored operation history. The main
        /// error and each warning become EndpointError entries. If any of them flags skipped files,
        /// SkippedFilesWarning is set.
        /// </summary>
        public void SocketClient_OnRetrieveJobErrorMessage(InstructionContext instructionContext, EndpointManagerRetrieveJobErrorMessageDetails retrieveJobErrorMessageDetails)
        {
            try
            {
                var skippedFileWarning = false;

                var resultStore = ResultStoreProvider.GetInstance();
                var endpointIdentifier = retrieveJobErrorMessageDetails.EndpointIdentifier;
                Contracts.Data.OperationHistory operationHistory = null;

                // A null or empty JobId selects the latest backup result for the endpoint.
                // Otherwise the history is looked up by job id alone.
                if (string.IsNullOrEmpty(retrieveJobErrorMessageDetails.JobId))
                {
                    operationHistory = resultStore.GetLatestResult(endpointIdentifier.EndpointId, JobOperationTypes.Backup);
                }
                else
                {
                    operationHistory = resultStore.GetOperationHistoryByJobId(retrieveJobErrorMessageDetails.JobId);
                }

                EndpointError mainError = null;

                // An empty DbErrorText leaves MainError null, while the warnings below are still
                // collected.
                if (!string.IsNullOrEmpty(operationHistory.DbErrorText))
                {
                    mainError = CmcMapper.ToEndpointError(operationHistory.DbErrorText, out var mainErrorWarnsSkippedFiles);
                    // The |= keeps the flag once it is set. A main error that warns of skipped
                    // files, followed by warnings that do not, still gives true.
                    skippedFileWarning |= mainErrorWarnsSkippedFiles;
                }

                var extraErrors = new List<EndpointError>();

                if (operationHistory.Warnings != null)
                {
                    foreach (var warning in operationHistory.Warnings)
                    {
                        // Null or empty warnings are skipped. Warnings the mapper returns null for
                        // are dropped along with their skipped-files flag.
                        if (!string.IsNullOrEmpty(warning))
                        {
                            var warningError = CmcMapper.ToEndpointError(warning, out var errorWarnsSkippedFiles);

                            if (warningError != null)
                            {
                                extraErrors.Add(warningError);
                                skippedFileWarning |= errorWarnsSkippedFiles;
                            }
                        }
                    }
                }

                // EndpointManagerName is this machine's name, while EndpointName comes from the
                // stored history. Severity is mapped from the history's ResultType.
                var retrieveJobErrorMessageResponse = new EndpointManagerRetrieveJobErrorMessageResponse
                {
                    MainError = mainError,
                    ExtendedErrors = extraErrors,
                    EndpointIdentifier = endpointIdentifier,
                    SkippedFilesWarning = skippedFileWarning,
                    EndpointName = operationHistory.MachineName,
                    Timestamp = operationHistory.OperationTimeStamp,
                    EndpointManagerName = Utilities.GetMachineName(),
                    Severity = CmcMapper.ToErrorMessageSeverity(operationHistory.ResultType),
                    RequiresStartFromScratchConsent = operationHistory.StartFromScratchRequired
                };

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToRetrieveJobErrorMessage(instructionContext, retrieveJobErrorMessageResponse));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnRetrieveJobErrorMessage", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }
        /// <summary>
        /// Applies or clears the license key and, when one is given, updates the stored default
        /// customer id. The reply carries no payload.
        /// </summary>
        public void SocketClient_OnSetLicenseKey(InstructionContext instructionContext, EndpointManagerSetLicenseKeyDetails setLicenseKeyDetails)
        {
            try
            {
                if (setLicenseKeyDetails == null)
                {
                    throw new ArgumentNullException(nameof(setLicenseKeyDetails));
                }

                // A null or empty key removes the current license rather than being rejected.
                if (string.IsNullOrEmpty(setLicenseKeyDetails.Key))
                {
                    logger.Info("Received empty key in OnSetLicenseKey. Clearing license...", this);
                    CmcClientProvider.UiFunctions.RemoveLicense();
                }
                else
                {
                    logger.Info("Received key from OnSetLicenseKey.", this);
                    CmcClientProvider.UiFunctions.ActivateAndCheckKey(setLicenseKeyDetails.Key);
                }

                // The default customer id is applied independently of the key branch above, and
                // only when it is non-empty.
                if (!string.IsNullOrEmpty(setLicenseKeyDetails.DefaultCustomerEntityId))
                {
                    Manager.Config.ConfigProvider.GetInstance().UpdateMyMspId(setLicenseKeyDetails.DefaultCustomerEntityId);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToSetLicenseKey(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnSetLicenseKey", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Starts an upgrade to the given version, passing its checksum and certificate thumbprint.
        /// The outcome is reported through the SDK's installation status rather than through the
        /// reply.
        /// </summary>
        public void SocketClient_OnStartInstallation(InstructionContext instructionContext, EndpointManagerStartInstallationDetails startInstallationDetails)
        {
            try
            {
                if (startInstallationDetails == null)
                {
                    throw new ArgumentNullException(nameof(startInstallationDetails));
                }

                var success = CmcClientProvider.UiFunctions.StartUpgrade(
                    startInstallationDetails.VersionDetails.Version,
                    startInstallationDetails.VersionDetails.Checksum,
                    startInstallationDetails.VersionDetails.CertificateThumbprint);

                // The reply is sent whichever status was set. Only an exception, such as one from
                // a null VersionDetails, yields a failure reply.
                if (success)
                {
                    endpointSdkProvider.Infrastructure.UpdateInstallationStatus(InstallationStatus.UpdatingApplication);
                }
                else
                {
                    endpointSdkProvider.Infrastructure.UpdateInstallationStatus(InstallationStatus.UpdateFailed);
                }

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToStartInstallation(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnStartInstallation", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Starts a restore after decrypting the credentials it carries, then hands the mapped
        /// restore details to UiFunctions.
        /// </summary>
        public void SocketClient_OnStartRestore(InstructionContext instructionContext, EndpointManagerStartRestoreDetails startRestoreDetails)
        {
            try
            {
                if (startRestoreDetails == null)
                {
                    throw new ArgumentNullException(nameof(startRestoreDetails));
                }

                var restoreLocation = startRestoreDetails.RestoreLocation;

                // Username and password are decrypted in place on the restore location only for
                // network locations. Other location types pass them through unchanged.
                if (restoreLocation.LocationType == BackupLocationType.Network)
                {
                    var cmcClientProvider = CmcClientProvider.GetInstance();
                    restoreLocation.Username = cmcClientProvider.DecryptString(restoreLocation.Username);
                    restoreLocation.Password = cmcClientProvider.DecryptString(restoreLocation.Password);
                }

                // An optional source location has the AccountKey in its Path connection string
                // decrypted, the same way as in the session and version handlers.
                if (startRestoreDetails.BackupLocation != null)
                {
                    startRestoreDetails.BackupLocation.Path = startRestoreDetails.BackupLocation.Path.Trim();
                    var ccs = new AzureConnectionString(startRestoreDetails.BackupLocation.Path);
                    var encryptedAccountKey = ccs.GetParameterValue("AccountKey");
                    var unencryptedAccountKey = CmcClientProvider.GetInstance().DecryptString(encryptedAccountKey);
                    ccs.UpdateParameterValue("AccountKey", unencryptedAccountKey);
                    startRestoreDetails.BackupLocation.Path = ccs.ToString();
                }

                // Mapping happens after both decryptions, so the restore details carry the
                // decrypted values.
                var restoreDetails = CmcMapper.ToRestoreDetails(startRestoreDetails);

                CmcClientProvider.UiFunctions.StartRestore(restoreDetails);

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToStartRestore(instructionContext));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnStartRestore", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Tests access to a backup location. Azure locations are tested through a connection
        /// string whose AccountKey or SAS signature is decrypted first. Every other location type
        /// takes the network path, with the username and password decrypted.
        /// </summary>
        public void SocketClient_OnTestBackupLocationConnectivity(InstructionContext instructionContext, EndpointManagerTestBackupLocationConnectivityDetails testBackupLocationConnectivityDetails)
        {
            try
            {
                if (testBackupLocationConnectivityDetails.BackupLocationType == BackupLocationType.Azure)
                {
                    testBackupLocationConnectivityDetails.ConnectionString = testBackupLocationConnectivityDetails.ConnectionString.Trim();
                    var ccs = new AzureConnectionString(testBackupLocationConnectivityDetails.ConnectionString);
                    var endpointIdentifier = testBackupLocationConnectivityDetails.EndpointIdentifier;

                    var cmcClientProvider = CmcClientProvider.GetInstance();

                    var encryptedAccountKey = ccs.GetParameterValue("AccountKey");
                    var encryptedSharedAccessSignature = ccs.GetParameterValue("SharedAccessSignature");

                    // The precedence matches the configure-installation handler: AccountKey first,
                    // then the SAS signature. With neither, the string is tested as parsed.
                    if (!string.IsNullOrEmpty(encryptedAccountKey))
                    {
                        var unencryptedAccountKey = cmcClientProvider.DecryptString(encryptedAccountKey);
                        ccs.UpdateParameterValue("AccountKey", unencryptedAccountKey);
                    }
                    else if (!string.IsNullOrEmpty(encryptedSharedAccessSignature))
                    {
                        var encryptedSignature = Utilities.GetSignatureFromSharedAccessSignature(encryptedSharedAccessSignature);
                        var signature = cmcClientProvider.DecryptString(encryptedSignature);
                        encryptedSharedAccessSignature = encryptedSharedAccessSignature.Replace(encryptedSignature, signature);
                        ccs.UpdateParameterValue("SharedAccessSignature", encryptedSharedAccessSignature);
                    }

                    // The result from TestAzureConnection goes into the reply unchanged, and the
                    // customer entity id comes from the request's endpoint identifier.
                    var testBackupLocationConnectivityResult = CmcClientProvider.UiFunctions.TestAzureConnection(testBackupLocationConnectivityDetails.TestBackupLocationConnectivityType, endpointIdentifier.CustomerEntityId, null, ccs.ToString());

                    var testConnectionResponse = new EndpointManagerTestBackupLocationConnectivityResponse
                    {
                        TestBackupLocationConnectivityResult = testBackupLocationConnectivityResult
                    };

                    var entityId = testBackupLocationConnectivityDetails.EndpointIdentifier.CustomerEntityId;

                    // Only a successful test with no customer entity id also returns customers.
                    // They are looked up by the storage account name read from the SAS or
                    // connection string.
                    if (testBackupLocationConnectivityResult == TestBackupLocationConnectivityResult.Success && entityId == null)
                    {
                        var accountName = Utilities.GetAccountNameFromSasOrConnString(ccs.ToString(), out var isSas);
                        testConnectionResponse.Customers = CmcClientProvider.UiFunctions.GetBackupLocationCustomers(accountName);
                    }

                    var result = InvokeSDKCall(
                        () => endpointSdkProvider.SocketReplies.ReplyToTestBackupLocationConnectivity(instructionContext, testConnectionResponse));

                    LogCMCResult(result);
                }
                else
                {
                    var cmcClientProvider = CmcClientProvider.GetInstance();
                    // Both credentials arrive encrypted and are decrypted just before the network
                    // test that needs them.
                    var username = cmcClientProvider.DecryptString(testBackupLocationConnectivityDetails.Username);
                    var password = cmcClientProvider.DecryptString(testBackupLocationConnectivityDetails.Password);
                    var endpointIdentifier = testBackupLocationConnectivityDetails.EndpointIdentifier;

                    // TestNetworkConnection returns an availability status. Only Available maps to
                    // Success, and every other status maps to Failure.
                    var result = CmcClientProvider.UiFunctions.TestNetworkConnection(
                        endpointIdentifier.EndpointId,
                        testBackupLocationConnectivityDetails.Path,
                        testBackupLocationConnectivityDetails.Domain,
                        username,
                        password);

                    // Drops the locals' references to the decrypted credentials once the test has
                    // run. The reply below carries no credentials.
                    username = string.Empty;
                    password = string.Empty;

                    var testConnectionResponse = new EndpointManagerTestBackupLocationConnectivityResponse
                    {
                        TestBackupLocationConnectivityResult = result == BackupLocationAvailablityStatus.Available ? TestBackupLocationConnectivityResult.Success : TestBackupLocationConnectivityResult.Failure
                    };

                    var result2 = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToTestBackupLocationConnectivity(instructionContext, testConnectionResponse));

                    LogCMCResult(result2);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnTestBackupLocationConnectivity", ex, this);

                ReplyWithFailure(instructionContext);
            }
        }

        /// <summary>
        /// Removes a customer, either together with its backup data or by only marking it deleted,
        /// as DeleteBackupData chooses. The reply reports the result with the customer entity id.
        /// </summary>
        public void SocketClient_OnUnconfigureCustomer(InstructionContext instructionContext, EndpointManagerUnconfigureCustomerDetails unconfigureCustomerDetails)
        {
            try
            {
                if (unconfigureCustomerDetails == null)
                {
                    throw new ArgumentNullException(nameof(unconfigureCustomerDetails));
                }

                // The initial true is always replaced by one of the two branches below.
                var success = true;

                if (unconfigureCustomerDetails.DeleteBackupData)
                {
                    success = CmcClientProvider.UiFunctions.DeleteCustomerWithData(unconfigureCustomerDetails.CustomerEntityId);
                }
                else
                {
                    success = CmcClientProvider.UiFunctions.MarkCustomerDeleted(unconfigureCustomerDetails.CustomerEntityId);
                }

                var response = new EndpointManagerUnconfigureCustomerResponse
                {
                    CustomerEntityId = unconfigureCustomerDetails.CustomerEntityId,
                    UnconfigureCustomerResult = success ? UnconfigureCustomerResult.Success : UnconfigureCustomerResult.Failure
                };

                var result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyToUnconfigureCustomer(instructionContext, response));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in OnUnconfigureCustomer", ex, this);
                ReplyWithFailure(instructionContext);
            }
        }
        #endregion

        /// <summary>
        /// Sends a generic failure reply with an empty ErrorNotificationBrief. It has its own
        /// try/catch, so a failure while replying is only logged and does not raise another
        /// exception into the handler's catch.
        /// </summary>
        public void ReplyWithFailure(InstructionContext instructionContext)
        {
            try
            {
                logger.Warn("Instruction Processing Failed: Replying with Failure", this);
                CloudReturnResult result = InvokeSDKCall(() => endpointSdkProvider.SocketReplies.ReplyWithFailure(instructionContext, new ErrorNotificationBrief()));

                LogCMCResult(result);
            }
            catch (Exception ex)
            {
                logger.Error("Error in ReplyWithFailure", ex, this);
            }
        }

        /// <summary>
        /// Approves one endpoint under the given policy and customer, optionally replacing
        /// ReplaceEndpointId. Parallel workers call it, so it touches the shared response only
        /// under a lock and the failure list only through the concurrent bag.
        /// </summary>
        internal static void ApproveEndpoint(ApproveEndpointIdentifier endpointIdentifier, EndpointManagerApproveEndpointResponse approveEndpointResponse, ConcurrentBag<string> failedEndpointApproval)
        {
            var endpointInfo = CmcClientProvider.UiFunctions.ApproveEndpoint(
                endpointIdentifier.EndpointIdentifer.EndpointId,
                endpointIdentifier.ReplaceEndpointId,
                endpointIdentifier.BackupPolicyIdentifier.BackupPolicyId,
                endpointIdentifier.EndpointIdentifer.CustomerEntityId);

            // When a replacement was requested, the approved endpoint's own id is added to
            // ReplaceEndpointIds, whether or not the approval returned endpoint info.
            if (!string.IsNullOrEmpty(endpointIdentifier.ReplaceEndpointId))
            {
                // ReplaceEndpointIds is a plain List filled from up to four workers, so each add
                // is serialised by locking on the response object. The order in the list follows
                // completion order.
                lock (approveEndpointResponse)
                {
                    approveEndpointResponse.ReplaceEndpointIds.Add(endpointIdentifier.EndpointIdentifer.EndpointId);
                }
            }

            // A null result counts as a failed approval. Its endpoint id is collected for
            // MarkEndpointsFailedToAssign, which runs after the reply.
            if (endpointInfo == null)
            {
                failedEndpointApproval.Add(endpointIdentifier.EndpointIdentifer.EndpointId);
            }
        }
    }
}
