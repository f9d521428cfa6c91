/*
 * Exposes Exchange item-level restore, directory creation and host browsing to the user interface
 * by forwarding each request to the agent service through proxy.OpenConnection. Most methods
 * follow the same path: check a session guard, capture the agent's ServiceReturn and out values
 * inside the callback, map a non-Success result to a numbered failure code, and otherwise return a
 * JSON payload. Shared state lives on Session.Instance: connection details, session tokens, the
 * connected host, and the Exchange flags ExchangeDisposing, ExchangeLevelRestoreExtracting and
 * ExchangeInitialized, plus the ExchangeSubNodes cache. ResetExchange sets ExchangeDisposing
 * before tearing down, which makes the guarded Exchange methods refuse calls.
 * DisposeFlrAndExchange does a similar teardown that only logs. Exceptions raised inside a method
 * body are traced and turned into a method-specific failure code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text.RegularExpressions;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.Rest;
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using DtoModels = Lannoto.Contracts.Data.Rest;
using Newtonsoft.Json;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Exchange Level Restore Service Methods

        /// <summary>
        /// Resets an active extraction task for the ELR tree.
        /// </summary>
        public SimpleResponse ResetExchangeExtractionList()
        {
            try
            {
                // Once ResetExchange has set ExchangeDisposing, the call is refused with its own
                // code before any round trip to the agent.
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_248");
                }

                // Assigned only inside the callback and read after OpenConnection returns, so if
                // it is still null the dereference below throws and the catch maps it to code 326.
                ServiceReturn extractResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // Clears the agent's pending extraction list for this Exchange session,
                    // identified by the main session token, the connected host and the Exchange
                    // session token.
                    extractResult = serviceProxy.ExchangeItemLevelRestoreResetExtractionList(
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken);
                });

                if (extractResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_325",
                        extractResult.ReturnResult,
                        logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name,
                        data: extractResult);
                }

                // The extracting flag is cleared only after the agent reports Success; on failure
                // it keeps its previous value.
                Session.Instance.ExchangeLevelRestoreExtracting = false;

                // The payload is the JSON form of an empty string, two quote characters, so the
                // client still receives parseable JSON.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(string.Empty));

            }
            catch (Exception ex)
            {
                // Exceptions, including ones thrown by the proxy, are traced with the method name
                // and mapped to a generic code instead of reaching the caller.
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_326");
            }
        }

        /// <summary>
        /// Cancels an extraction process from an ELR email list.
        /// </summary>
        public SimpleResponse CancelExchangeExtraction()
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_260");
                }

                // Unlike ResetExchangeExtractionList, the flag is cleared before the agent call,
                // so it stays false even if the cancel below fails.
                Session.Instance.ExchangeLevelRestoreExtracting = false;

                bool cancelSuccess = false;
                ServiceReturn cancelExtractionResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // cancelSuccess is the agent's own verdict, separate from ReturnResult; a
                    // Success return with cancelSuccess false still yields a success response
                    // whose payload is false.
                    cancelExtractionResult = serviceProxy.ExchangeCancelEmailExtraction(out cancelSuccess,
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken);
                });

                if (cancelExtractionResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_261",
                        cancelExtractionResult.ReturnResult,
                        logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name,
                        data: cancelExtractionResult);
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(cancelSuccess));
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_262");
            }
        }

        /// <summary>
        /// Resets and disposes the Exchange session.
        /// </summary>
        public SimpleResponse ResetExchange()
        {
            try
            {
                // Set before any agent call and not cleared in this method, so from here on the
                // guarded Exchange methods refuse calls, even if the reset or dispose below fails.
                Session.Instance.ExchangeDisposing = true;

                bool resetSuccess = false;
                bool disposeSuccess = false;
                ServiceReturn resetResult = null;
                ServiceReturn disposeResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // Reset and dispose use separate connections; if the reset fails the method
                    // returns before dispose is attempted.
                    resetResult = serviceProxy.ExchangeItemLevelRestoreReset(
                        out resetSuccess,
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken);
                });

                if (resetResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_265",
                        resetResult.ReturnResult,
                        logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name,
                        data: resetResult);
                }

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    disposeResult = serviceProxy.ExchangeItemLevelRestoreDispose(
                        out disposeSuccess,
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken);
                });

                if (disposeResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_266",
                        disposeResult.ReturnResult,
                        logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name,
                        data: disposeResult);
                }

                // Session state is cleared only after both agent calls return Success, so a
                // failure leaves ExchangeInitialized and the cached sub-nodes as they were.
                Session.Instance.ExchangeInitialized = false;
                // A new empty dictionary replaces the cache rather than clearing the existing
                // instance.
                Session.Instance.ExchangeSubNodes = new Dictionary<string, ExchangeTreeNode>();

                // The payload is true only when both out flags are true, e.g. reset true and
                // dispose false gives the JSON false.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(resetSuccess && disposeSuccess));

            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_267");
            }
        }

        /// <summary>
        /// Fills in the message body of an email.
        /// </summary>
        public SimpleResponse GetFullExchangeEmail(ExchangeItemIdBrief exchangeItemIdBrief)
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_257");
                }

                ExchangeEmail exchangeEmail = null;
                // The UI's brief id is mapped to the contract ExchangeItemId the agent expects;
                // the returned ExchangeEmail is mapped back to the UI DTO before serialization.
                Contracts.Data.FileLevelRestore.ExchangeItemId exchangeItemId = ExchangeItemLevelRestoreMapper.MapId(exchangeItemIdBrief);

                ServiceReturn getFullEmailResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    getFullEmailResult = serviceProxy.ExchangeGetFullEmail(out exchangeEmail,
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        exchangeItemId,
                        Session.Instance.ExchangeSessionToken);
                });

                // On a non-Success result, MapFail receives the whole ServiceReturn as data, and
                // exchangeEmail is not used.
                if (getFullEmailResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_258",
                        getFullEmailResult.ReturnResult,
                        logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name,
                        data: getFullEmailResult);
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(ExchangeItemLevelRestoreMapper.Map(exchangeEmail)));

            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_259");
            }
        }

        /// <summary>
        /// Sorts the email list according to the chosen criterion.
        /// </summary>
        public SimpleResponse SortExchangeItemList(int column, bool isAscending)
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_344");
                }

                // A plain int-to-enum cast does no range check, so any integer reaches the agent
                // as an ExchangeColumn value.
                var exchangeColumn = (Contracts.Data.FileLevelRestore.ExchangeColumn)column;
                ServiceReturn sortExchangeMailListResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // The sort is applied on the agent side to its active mail list; no items come
                    // back in this response.
                    sortExchangeMailListResult = serviceProxy.ExchangeItemLevelRestoreSortActiveMailList(
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        exchangeColumn,
                        isAscending,
                        Session.Instance.ExchangeSessionToken);
                });

                if (sortExchangeMailListResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_345",
                        sortExchangeMailListResult.ReturnResult,
                        logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name,
                        data: sortExchangeMailListResult);
                }

                // Unlike the other Exchange methods, the success payload is a raw empty string,
                // not JSON-serialized.
                return ResponseMapper.MapSuccess(string.Empty);

            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_343");
            }
        }

        #endregion

        #region Clone Source

        /// <summary>
        /// Creates a new directory.
        /// </summary>
        public SimpleResponse CreateNewDirectory(CreateNewDirectoryParameters directoryParameters)
        {
            try
            {
                string newFolderPath = "";
                string directoryError = "";

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // Failure is signalled only through the directoryError out string; no
                    // ServiceReturn is captured, so an empty error string means success.
                    serviceProxy.CreateDirectory(out newFolderPath, out directoryError, directoryParameters.HostId, directoryParameters.ParentPath, directoryParameters.DirectoryName);
                });

                if (!string.IsNullOrEmpty(directoryError))
                {
                    // The agent's message is shown as an error-severity page alert and passed on
                    // JSON-serialized.
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_205",
                        ServiceReturnResult.Failed,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        JsonConvert.SerializeObject(directoryError));
                }

                // The new folder path is returned as a raw string, not as JSON.
                return ResponseMapper.MapSuccess(newFolderPath);
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_206");
            }
        }

        #endregion 

        #region Hosts

        /// <summary>
        /// Lists all the directories on a drive or path. 
        /// Uses a rgx filter to strip invalid characters from directory names. 
        /// </summary>
        public IEnumerable<TreeviewNode> ListDirectory(string directoryPath, string hostId, bool ignoreHiddenOrSystem = true)
        {
            try
            {
                var directories = new List<LannotoDirectoryInfo>();
                ServiceReturn agentResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // The empty list created above is replaced by the agent's out value.
                    agentResult = serviceProxy.ListDirectory(out directories, directoryPath, hostId, ignoreHiddenOrSystem);
                });

                if (agentResult.ReturnResult == ServiceReturnResult.Success)
                {

                    // Any character that isn't valid in a file or directory name.
                    var rgx = new Regex(@"[^a-zA-Z0-9 -]");
                    // Select is deferred, so names are cleaned when the caller enumerates the
                    // result, after this try block has been left. Only letters, digits, spaces and
                    // hyphens survive, e.g. "My_Files (old)" becomes "MyFiles old". The unaltered
                    // LannotoDirectoryInfo is kept in source.
                    return directories.Select(i =>
                        new TreeviewNode
                        { text = rgx.Replace(i.directoryName, ""), source = i });
                }

                // A non-Success result, like an exception, yields an empty list, so callers get
                // the same result as for a directory with no subfolders.
                return new List<TreeviewNode>();
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                return new List<TreeviewNode>();
            }
        }

        /// <summary>
        /// Lists all the disk drives and their type (local, removable, etc) on a host
        /// </summary>
        /// <param name="refreshCache">Used to indicate whether cache should be refreshed</param>
        public SimpleResponse ListLogicalDrives(bool refreshCache, int refreshTimeout, HostBrief hostBrief)
        {
            try
            {
                // hostError receives the bool returned by RefreshHardwareType, and this method
                // treats true as failure.
                bool hostError = false, drivesError = false;

                ServiceReturn hostResult = new ServiceReturn();
                ServiceReturn drivesResult = new ServiceReturn();

                List<BackupLocationBrief> drives = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // refreshCache and refreshTimeout go straight to the agent for host
                    // hostBrief.id; drives is filled through the out parameter.
                    hostError = serviceProxy.RefreshHardwareType(out drives, refreshCache, refreshTimeout, hostBrief.id);
                });

                // A reported host error becomes code 207, and no drive data is returned.
                if (hostError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_207", hostResult.ReturnResult, logProvider: logProvider, methodName: MethodBase.GetCurrentMethod().Name, data: hostResult);
                }

                if (drivesError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_208", drivesResult.ReturnResult, logProvider: logProvider, methodName: MethodBase.GetCurrentMethod().Name, data: drivesResult);
                }

                // When the agent supplies no drive list, the payload is bool.ToString(), the text
                // True rather than JSON; otherwise the drives are mapped and serialized.
                return ResponseMapper.MapSuccess(drives != null ? JsonConvert.SerializeObject(BackupLocationMapper.MapBackupLocationBriefs(drives.ToArray(), true)) : true.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_209");
            }
        }

        #endregion

        #region FLR Helper Methods
        /// <summary>
        /// Disposes any ELR/FLR instances and resets the ExchangeSubNodes dictionary for an action or fresh login.
        ///    We don't need to return any error messages to the user because this isn't the error producing method, its a general clean up process. 
        /// </summary>
        private void DisposeFlrAndExchange()
        {
            try
            {
                ServiceReturn exchangeResetReturnResult = null;
                ServiceReturn exchangeDisposeReturnResult = null;
                ServiceReturn flrCloseVirtualDiskResult = null;

                bool resetSuccess = false;
                bool disposeSuccess = false;

                // Both calls share one connection, and dispose is attempted even if reset failed,
                // unlike ResetExchange, which stops after a failed reset.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    exchangeResetReturnResult = serviceProxy.ExchangeItemLevelRestoreReset(out resetSuccess,
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken);

                    exchangeDisposeReturnResult = serviceProxy.ExchangeItemLevelRestoreDispose(out disposeSuccess,
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken);

                });

                // The null checks cover a callback that never assigned a result; failures,
                // including a Success return with a false out flag, are only traced.
                if (exchangeResetReturnResult != null)
                {
                    if (exchangeResetReturnResult.ReturnResult != ServiceReturnResult.Success || resetSuccess == false)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "The exchange process failed to reset.");
                    }
                }

                if (exchangeDisposeReturnResult != null)
                {
                    if (exchangeDisposeReturnResult.ReturnResult != ServiceReturnResult.Success || disposeSuccess == false)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "The exchange process failed to be disposed.");
                    }
                }

                // The sub-node cache is replaced whatever the agent reported; ExchangeInitialized
                // and ExchangeDisposing are not changed here.
                Session.Instance.ExchangeSubNodes = new Dictionary<string, ExchangeTreeNode>();

                if (flrCloseVirtualDiskResult == null) return;

                if (flrCloseVirtualDiskResult.ReturnResult != ServiceReturnResult.Success)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "File Level Restore failed to unlock the disk.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are traced and swallowed, so the caller continues as if cleanup had
                // succeeded.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }
        #endregion
    }

}
