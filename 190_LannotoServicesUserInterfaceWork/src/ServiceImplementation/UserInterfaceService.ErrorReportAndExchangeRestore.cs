/*
 * Exposes user-interface operations for error report generation and transfer, Exchange item-level
 * restore, directory browsing, drive listing, virtual disk listing and closing a restore session.
 * Each one runs agent proxy calls inside ClientMethodInvokeWrapper and captures the results in
 * locals within the lambda. After the wrapper returns, the method copies those locals to its out
 * parameters. Most methods turn a ServiceReturn that was left null into FatalError, and otherwise
 * rewrap the agent's result and message. The Exchange calls share state through the Session
 * singleton: ExchangeItemLevelRestoreInitializeStreamV7 stores ExchangeSessionToken, and the tree,
 * preview, subfolder, extract, cancel and full-email calls pass it back, so initialization has to
 * happen first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Tracing;
using Lannoto.Constants;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto;
using Newtonsoft.Json;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Public Methods

        /// <summary>
        /// Forwards the agent's next error report segment. The out value is staged in a local
        /// because a C# lambda cannot assign an out parameter directly. segmentTransport stays null
        /// if the proxy call never ran, and a null agent result gives FatalError with no message.
        /// </summary>
        public ServiceReturnWithType<string> GetNextErrorReportBytes(out ErrorReport.SegmentTransport segmentTransport)
        {
            ErrorReport.SegmentTransport transport = null;

            ServiceReturn agentServiceReturn = null;
            ClientMethodInvokeWrapper(serviceProxy =>
            {
                agentServiceReturn =
                    ((IAgentErrorReport)serviceProxy).GetNextErrorReportBytes(Session.Instance.SessionToken,
                        out transport);
            });

            segmentTransport = transport;

            return agentServiceReturn == null
                ? new ServiceReturnWithType<string>((ReturnResult)ServiceReturnResult.FatalError)
                : new ServiceReturnWithType<string>((ReturnResult)agentServiceReturn.ReturnResult, agentServiceReturn.ReturnMessage);
        }

        /// <summary>
        /// Makes the same agent call as GetNextErrorReportBytes, but reduces the segment to the
        /// string from GetPathForTransfer and returns it as the typed value. When the agent gives
        /// no segment, that value is null, while the result and message still come from the agent.
        /// </summary>
        public ServiceReturnWithType<string> GetNextErrorReportBytesWithAgentResult()
        {
            ErrorReport.SegmentTransport segmentTransport = null;

            ServiceReturn agentServiceReturn = null;
            ClientMethodInvokeWrapper(serviceProxy =>
            {
                agentServiceReturn =
                    ((IAgentErrorReport)serviceProxy).GetNextErrorReportBytes(Session.Instance.SessionToken,
                        out segmentTransport);
            });

            return agentServiceReturn == null
                ? new ServiceReturnWithType<string>((ReturnResult)ServiceReturnResult.FatalError)
                : new ServiceReturnWithType<string>((ReturnResult)agentServiceReturn.ReturnResult, agentServiceReturn.ReturnMessage,
                    segmentTransport?.GetPathForTransfer());
        }

        /// <summary>
        /// Looks up hosts and their license details in one wrapper call, then requests the report
        /// in a second, separate wrapper call. tempPath is always set to null. Unlike the other
        /// methods here, a null result from the report call is returned as null rather than turned
        /// into FatalError.
        /// </summary>
        public ServiceReturn GenerateErrorReport(ReportSettings reportSettings, ReportUserDetails reportUserDetails, out string tempPath)
        {
            tempPath = null;
            string platform = string.Empty;
            bool licenseIssue = false;
            string editionName = string.Empty;
            string licenseKeys = string.Empty;

            ServiceReturn reportResult = null;
            ClientMethodInvokeWrapper(serviceProxy =>
            {
                try
                {
                    List<LicenseDetailsBrief> licenseDetailsBriefs = new List<LicenseDetailsBrief>();

                    serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out IEnumerable<Host> hostList, false, false,
                        false, true);

                    IList<Host> hosts = hostList as IList<Host> ?? hostList.ToList();

                    bool hasHyperV = hosts.Any(x => x.HostType == HostType.HyperV);

                    bool hasVmWare = hosts.Any(x => x.HostType == HostType.VmWare);

                    if (hasHyperV && !hasVmWare)
                    {
                        platform = "HyperV";
                    }

                    if (!hasHyperV && hasVmWare)
                    {
                        platform = "VmWare";
                    }

                    if (hasHyperV && hasVmWare)
                    {
                        platform = "Mixed";
                    }

                    foreach (Host host in hosts)
                    {
                        CannotUseLicenseKeyReason reason;
                        LicenseDetails licenseDetail;
                        ServiceReturn getLicenseResult =
                            serviceProxy.GetLicenseDetailsForHost(Session.Instance.SessionToken, host, true,
                                out licenseDetail, out reason);

                        if (getLicenseResult.ReturnResult != ServiceReturnResult.Success || licenseDetail == null)
                        {
                            licenseIssue = true;
                            continue;
                        }

                        LicenseDetailsBrief brief = LicenseMapper.Map(licenseDetail, reason);
                        licenseDetailsBriefs.Add(brief);
                    }

                    if (licenseDetailsBriefs.Any())
                    {
                        LicenseDetailsBrief highestEdition = licenseDetailsBriefs.OrderByDescending(x => x.Edition).First();

                        editionName = highestEdition.EditionName;

                        licenseKeys = StringUtilities.Join("|", licenseDetailsBriefs.Select(x => x.SignedLicenseKey));

                        if (!licenseIssue)
                        {
                            licenseIssue = licenseDetailsBriefs.Any(x => !x.Verified || x.Disconnected || x.Edition == 0 && !(x.TrialDaysLeft > 0));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the host or license lookup is only traced here, and the
                    // report request below still runs because it sits in its own wrapper call.
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                }
            });

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                reportResult = serviceProxy.GenerateErrorReport(Session.Instance.SessionToken, null, reportSettings,
                    reportUserDetails);
            });

            return reportResult;
        }

        /// <summary>
        /// Legacy overload that forwards BackupVersionFormat.Undefined. The V7 method throws
        /// BackupFormatNotSupportedException inside the wrapper, before any agent call, unless
        /// IsLatestBackupVersionFormat accepts that value.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreInitializeStream(ExchangeStreamBrief exchangeStreamBrief, string virtualMachineSystemId, BackupLocationBrief backupLocationBrief, String clusterId)
        {
            return this.ExchangeItemLevelRestoreInitializeStreamV7(exchangeStreamBrief, virtualMachineSystemId, backupLocationBrief, clusterId, BackupVersionFormat.Undefined);
        }

        /// <summary>
        /// Starts an Exchange item-level restore stream on Session.Instance.FlrConnectedToHost. The
        /// format check runs before the agent call, so an unsupported backupVersion never reaches
        /// the agent. Only a Success result replaces Session.Instance.ExchangeSessionToken, so a
        /// failed start leaves any earlier token in place for the later Exchange calls.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreInitializeStreamV7(ExchangeStreamBrief exchangeStreamBrief, string virtualMachineSystemId, BackupLocationBrief backupLocationBrief, String clusterId, BackupVersionFormat backupVersion)
        {
            Guid exchangeSessionToken = Guid.Empty;

            ServiceReturn initializeStreamResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                if (!backupVersion.IsLatestBackupVersionFormat())
                {
                    throw new BackupFormatNotSupportedException(backupVersion);
                }

                // The timestamp arrives as a JSON string and is deserialised into a DateTime here.
                // A malformed value throws inside the wrapper and ends in FatalError. On success the
                // returned exchangeSessionToken is kept in the session for later calls.
                initializeStreamResult =
                    serviceProxy.ExchangeItemLevelRestoreInitializeStreamV7(Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost, exchangeStreamBrief.SerializedBackupVersionExtraInfo,
                        virtualMachineSystemId, exchangeStreamBrief.DtRestorePath, null,
                        JsonConvert.DeserializeObject<DateTime>(exchangeStreamBrief.UtcTimestamp),
                        exchangeStreamBrief.EdbLocation, exchangeStreamBrief.Encrypted, exchangeStreamBrief.Password,
                        exchangeStreamBrief.HostType == HostType.HyperV, backupLocationBrief.MapBackupLocation(), clusterId, out exchangeSessionToken);

                if (initializeStreamResult != null && initializeStreamResult.ReturnResult == ServiceReturnResult.Success)
                {
                    Session.Instance.ExchangeSessionToken = exchangeSessionToken;
                }
            });

            return initializeStreamResult == null
                ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError)
                : new ServiceReturn((ReturnResult)initializeStreamResult.ReturnResult, initializeStreamResult.ReturnMessage);
        }

        /// <summary>
        /// Asks the agent to load the children of one tree node, identified by the Id of the mapped
        /// item, in the current Exchange session. No nodes are returned by this call. success
        /// carries the agent's out flag and stays false if the call did not run.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRequestTreeSubNodes(ExchangeItemID mappedExchangeItemId, out bool success)
        {
            bool requestSuccess = false;
            ServiceReturn requestTreeNodesResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                requestTreeNodesResult =
                    serviceProxy.ExchangeItemLevelRestoreRequestTreeSubNodes(Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost, mappedExchangeItemId.Id, out requestSuccess, Session.Instance.ExchangeSessionToken);
            });

            success = requestSuccess;

            return requestTreeNodesResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) :
                new ServiceReturn((ReturnResult)requestTreeNodesResult.ReturnResult, requestTreeNodesResult.ReturnMessage);
        }

        /// <summary>
        /// Pulls up to max tree nodes for the current Exchange session. lastVerificationToken goes
        /// in, and a new token comes back in verificationToken. Only the tree call's result decides
        /// the returned ServiceReturn. If the wrapper ran neither call, treeViewNodes is null and
        /// mailCount is 0.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRetrieveTreeNodes(int max, long lastVerificationToken, out long verificationToken, out List<ExchangeTreeNode> treeViewNodes, out int mailCount)
        {
            long retrievedVerificationToken = 0;
            List<ExchangeTreeNode> retrievedNodes = null;
            int retrievedMailCount = 0;

            ServiceReturn retrieveTreeNodesResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                retrieveTreeNodesResult =
                    serviceProxy.ExchangeItemLevelRestoreRetrieveTreeNodes(Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost, max, lastVerificationToken, out retrievedVerificationToken,
                        out retrievedNodes, Session.Instance.ExchangeSessionToken);

                // The mailbox count is read in the same wrapper, right after the tree call, so it
                // belongs to the same session token and host. If the tree call throws, this read
                // does not run.
                serviceProxy.ExchangeItemLevelResotreGetCurrentMailboxCount(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost, Session.Instance.ExchangeSessionToken, out retrievedMailCount);
            });

            verificationToken = retrievedVerificationToken;
            treeViewNodes = retrievedNodes;
            mailCount = retrievedMailCount;

            return retrieveTreeNodesResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) :
                new ServiceReturn((ReturnResult)retrieveTreeNodesResult.ReturnResult, retrieveTreeNodesResult.ReturnMessage);
        }

        /// <summary>
        /// Asks the agent to prepare preview items for the node given by
        /// exchangeTreeNode.ItemID.Id, and success is the agent's flag. exchangeTreeNode and its
        /// ItemID are dereferenced inside the wrapper, so both must be non-null.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRequestPreviewItems(ExchangeTreeNode exchangeTreeNode, out bool success)
        {
            bool requestSuccess = false;
            ServiceReturn requestPreviewItemsResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                requestPreviewItemsResult =
                serviceProxy.ExchangeItemLevelRestoreRequestPreviewItems(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost, exchangeTreeNode.ItemID.Id, out requestSuccess, Session.Instance.ExchangeSessionToken);
            });

            success = requestSuccess;

            return requestPreviewItemsResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) :
                new ServiceReturn((ReturnResult)requestPreviewItemsResult.ReturnResult, requestPreviewItemsResult.ReturnMessage);
        }

        /// <summary>
        /// Fetches amount preview items, starting at startCount, from the current Exchange session.
        /// exchangePreviewList is null when the agent call did not run.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRetrievePreviewItems(int startCount, int amount, out List<ExchangePreview> exchangePreviewList)
        {
            List<ExchangePreview> previewList = null;

            ServiceReturn retrievePreviewItemsResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                retrievePreviewItemsResult =
                    serviceProxy.ExchangeItemLevelRestoreRetrievePreviewItems(Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost, startCount, amount, out previewList, Session.Instance.ExchangeSessionToken);
            });

            exchangePreviewList = previewList;

            return retrievePreviewItemsResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) :
                new ServiceReturn((ReturnResult)retrievePreviewItemsResult.ReturnResult, retrievePreviewItemsResult.ReturnMessage);
        }

        /// <summary>
        /// Lists the subfolders of one Exchange item by its Id, and the nodes come back directly
        /// from this one call. Here the Exchange session token is passed before the out list, an
        /// order that differs from the tree and preview calls.
        /// </summary>
        public ServiceReturn GetExchangeSubfolders(ExchangeItemID exchangeItemId, out List<ExchangeTreeNode> exchangeTreeNodes)
        {
            List<ExchangeTreeNode> subfolderNodes = null;

            ServiceReturn subFolderResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                subFolderResult =
                serviceProxy.GetExchangeSubfolders(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost, exchangeItemId.Id, Session.Instance.ExchangeSessionToken, out subfolderNodes);
            });

            exchangeTreeNodes = subfolderNodes;

            return subFolderResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) :
                new ServiceReturn((ReturnResult)subFolderResult.ReturnResult, subFolderResult.ReturnMessage);
        }

        /// <summary>
        /// Starts an Exchange extraction to destination in the current Exchange session. success is
        /// the agent's flag and stays false if the call did not run.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreExtract(string destination, out bool success)
        {
            bool extractSuccess = false;

            ServiceReturn extractResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                extractResult =
                    serviceProxy.ExchangeItemLevelRestoreExtract(Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost, destination, out extractSuccess, Session.Instance.ExchangeSessionToken);
            });

            success = extractSuccess;

            return extractResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) : new ServiceReturn((ReturnResult)extractResult.ReturnResult, extractResult.ReturnMessage);
        }

        /// <summary>
        /// Cancels an extraction in the current Exchange session, with the same result handling as
        /// ExchangeItemLevelRestoreExtract.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreCancelExtraction(out bool success)
        {
            bool cancelSuccess = false;

            ServiceReturn cancelExtractionResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                cancelExtractionResult =
                    serviceProxy.ExchangeItemLevelRestoreCancelExtraction(Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost, out cancelSuccess, Session.Instance.ExchangeSessionToken);
            });

            success = cancelSuccess;

            return cancelExtractionResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) : new ServiceReturn((ReturnResult)cancelExtractionResult.ReturnResult, cancelExtractionResult.ReturnMessage);
        }

        /// <summary>
        /// Resets the Exchange restore on the connected host. Unlike the session-scoped calls, it
        /// passes no ExchangeSessionToken, and it discards the agent's success flag, so only the
        /// ServiceReturn reports the outcome.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreReset()
        {
            ServiceReturn resetResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                resetResult =
                    serviceProxy.ExchangeItemLevelRestoreReset(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                        out bool resetSuccess);
            });

            return resetResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) : new ServiceReturn((ReturnResult)resetResult.ReturnResult, resetResult.ReturnMessage);
        }

        /// <summary>
        /// Has the same shape as ExchangeItemLevelRestoreReset: no Exchange session token is passed
        /// and the success flag is discarded. Session.Instance.ExchangeSessionToken is not cleared
        /// here.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreDispose()
        {
            ServiceReturn disposeResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                disposeResult =
                serviceProxy.ExchangeItemLevelRestoreDispose(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                    out bool disposeSuccess);
            });

            return disposeResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) : new ServiceReturn((ReturnResult)disposeResult.ReturnResult, disposeResult.ReturnMessage);
        }

        /// <summary>
        /// Fetches one full email and passes the whole ExchangeItemID object to the agent, whereas
        /// the tree and preview calls pass only its Id.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreGetFullEmail(ExchangeItemID exchangeItemId, out ExchangeEmail exchangeEmail)
        {
            ExchangeEmail fullEmail = null;

            ServiceReturn getFullEmailResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                getFullEmailResult =
                    serviceProxy.ExchangeItemLevelRestoreGetFullEmail(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                        exchangeItemId, out fullEmail, Session.Instance.ExchangeSessionToken);
            });

            exchangeEmail = fullEmail;

            return getFullEmailResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) : new ServiceReturn((ReturnResult)getFullEmailResult.ReturnResult, getFullEmailResult.ReturnMessage);
        }

        /// <summary>
        /// Creates FolderName under ParentPath and returns the created path. On failure,
        /// directoryError carries readable text, while the returned ServiceReturn still carries the
        /// agent's full message. returnResult is read right after the agent call, so a null reply
        /// from the agent throws inside the wrapper.
        /// </summary>
        public ServiceReturn CreateNewDirectory(CreateNewDirectoryParameters directoryParameters,
            out string newFolderPath, out string directoryError)
        {
            string createdFolderPath = null;
            string createError = null;
            ServiceReturn returnResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                // The null-conditional makes a missing Host and a Host with a null or empty Id
                // both fall through to a null host.
                Host host = string.IsNullOrEmpty(directoryParameters.Host?.Id)
                    ? null
                    : HostMapper.MapHost(directoryParameters.Host);

                returnResult = serviceProxy.CreateNewDirectory(Session.Instance.SessionToken, host, directoryParameters.ParentPath,
                    directoryParameters.FolderName, out createdFolderPath);

                // Only the first message item is turned into text, and any further items stay in
                // the returned ReturnMessage. If ErrorMessageMapper.Map gives null, directoryError
                // is null even though the call failed.
                if (returnResult.ReturnResult != ServiceReturnResult.Success)
                {

                    if (returnResult.ReturnMessage != null && returnResult.ReturnMessage.Items.Any())
                    {
                        ErrorMessageItem basicError = returnResult.ReturnMessage.Items.First();

                        ErrorMessageBrief message = ErrorMessageMapper.Map(basicError);

                        createError = message?.ErrorText;
                    }
                    else
                    {
                        // Fixed text used when the agent failed without giving any message items.
                        createError = "There was a problem creating the directory.";
                    }
                }
            });

            newFolderPath = createdFolderPath;
            directoryError = createError;

            return returnResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) : new ServiceReturn((ReturnResult)returnResult.ReturnResult, returnResult.ReturnMessage);
        }

        /// <summary>
        /// Lists the subdirectories of directoryPath. A null or empty hostId sends a null host.
        /// Otherwise the configured host is looked up, and when that lookup yields no host the
        /// session's UnconfiguredHost, if set, is mapped and used instead, so a host known only to
        /// the session can still be browsed.
        /// </summary>
        public ServiceReturn GetSubDirectoryNames(string hostId, string directoryPath, out List<LannotoDirectoryInfo> directories, bool ignoreHiddenOrSystem)
        {
            ServiceReturn agentResult = null;
            List<LannotoDirectoryInfo> subDirectories = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                Host host;
                if (string.IsNullOrEmpty(hostId))
                {
                    host = null;
                }
                else
                {
                    serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostId, true, out host);

                    if (host is null && Session.Instance.UnconfiguredHost is object)
                    {
                        host = HostMapper.MapHost(Session.Instance.UnconfiguredHost);
                    }
                }

                agentResult = serviceProxy.GetSubDirectories(Session.Instance.SessionToken, host, directoryPath, ignoreHiddenOrSystem, out subDirectories);
            });

            directories = subDirectories;

            return agentResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) : new ServiceReturn((ReturnResult)agentResult.ReturnResult, agentResult.ReturnMessage);
        }

        /// <summary>
        /// Wraps GetSubDirectoryNames and turns each directory into a tree view folder node. The
        /// agent result is returned unchanged, whether or not a list came back.
        /// </summary>
        public ServiceReturn GetSubDirectoryNodes(string hostId, string directoryPath, out List<TreeviewNode> directories, bool ignoreHiddenOrSystem)
        {
            ServiceReturn agentResult = GetSubDirectoryNames(hostId, directoryPath, out List<LannotoDirectoryInfo> retirveddirectories, ignoreHiddenOrSystem);

            // Matches any character that is neither a word character nor one of the listed
            // symbols. For example, in C:\Data.v2 the colon and the dot become XXALTAROXX, giving
            // CXXALTAROXX\DataXXALTAROXXv2, while the backslash is kept.
            Regex rgx = new Regex(@"[^\w_\{\}\\\/\\'""@<>=!`~#$%^&*()]");

            // Only the id is rewritten. The path keeps the raw DirectoryFullPath, so callers must
            // use path, not id, to call the agent again. If the agent call failed and gave no
            // list, retirveddirectories is null and directories is returned as null.
            directories = retirveddirectories?.Select(info => new TreeviewNode()
            {
                id = rgx.Replace(info.DirectoryFullPath, "XXALTAROXX").Replace(" ", "XXSPACEXX"),
                type = "folder",
                icon = "fa fa-folder icon-lg",
                text = info.DirectoryName,
                children = info.HasChildDirectories,
                path = info.DirectoryFullPath
            }).ToList();

            return agentResult;
        }

        /// <summary>
        /// Lists local drives through the agent, using the mapped host or a null host when
        /// hostBrief is null. The drives list is copied out as the agent left it, even after a
        /// failure. The result is FatalError with the agent's message when the drive call failed,
        /// FatalError with no message when it never produced a result, and Success with the agent's
        /// message otherwise.
        /// </summary>
        public ServiceReturn GetConnectedDrives(HostBrief hostBrief, out List<LocalBackupLocation> drives)
        {
            List<LocalBackupLocation> connectedDrives = null;
            bool drivesError = false;
            bool hostError = false;
            ServiceReturn hostResult = null;
            ServiceReturn drivesResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                Host host = hostBrief == null ? null : HostMapper.MapHost(hostBrief);
                hostResult = new ServiceReturn((ReturnResult)ServiceReturnResult.Success);

                if (hostResult.ReturnResult == ServiceReturnResult.Success)
                {
                    drivesResult = serviceProxy.GetConnectedLocalDrives(Session.Instance.SessionToken, host, out connectedDrives);

                    if (drivesResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        drivesError = true;
                        return;
                    }
                }
                else
                {
                    hostError = true;
                }
            });

            drives = connectedDrives;

            // If there is any error in host retreival or drive listing
            return (drivesError || hostError || drivesResult == null) ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError, drivesResult == null ? null : drivesResult.ReturnMessage) :
                new ServiceReturn((ReturnResult)ServiceReturnResult.Success, (ReturnMessage)drivesResult.ReturnMessage);
        }

        /// <summary>
        /// Releases what the restore session holds, in order. If Exchange was initialized, it
        /// resets and then disposes the Exchange restore, and after that it closes the virtual disk
        /// recorded in LockedVirtualDiskId. All three results start as FatalError so that a step
        /// which did not run reads as failed. The return reflects only the disk close, so when
        /// LockedVirtualDiskId is null or empty the prepared FatalError is returned. Session fields
        /// are read here but not cleared.
        /// </summary>
        public ServiceReturn CloseSession()
        {
            ServiceReturn flrCloseVirtualDiskResult = new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError);
            ServiceReturn exchangeResetReturnResult = new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError);
            ServiceReturn exchangeDisposeReturnResult = new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError);

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                if (Session.Instance.ExchangeInitialized)
                {
                    exchangeResetReturnResult = serviceProxy.ExchangeItemLevelRestoreReset(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, out bool resetSuccess);

                    exchangeDisposeReturnResult = serviceProxy.ExchangeItemLevelRestoreDispose(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, out bool disposeSuccess);
                }

                // Returning from the lambda skips only the disk close, because the Exchange reset
                // and dispose above have already run.
                if (string.IsNullOrEmpty(Session.Instance.LockedVirtualDiskId))
                {
                    return;
                }

                flrCloseVirtualDiskResult =
                    serviceProxy.ItemLevelRestoreCloseVirtualDisk(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                        Session.Instance.LockedVirtualDiskId, out bool success);
            });

            return flrCloseVirtualDiskResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) : new ServiceReturn((ReturnResult)flrCloseVirtualDiskResult.ReturnResult, flrCloseVirtualDiskResult.ReturnMessage);
        }

        /// <summary>
        /// Legacy overload that forwards BackupVersionFormat.Undefined to the V7 method. That
        /// method throws BackupFormatNotSupportedException inside the wrapper unless
        /// IsLatestBackupVersionFormat accepts that value.
        /// </summary>
        public ServiceReturn ItemLevelRestoreListVirtualDisks(BackupLocationBrief backupLocationBrief, ListVirtualDiskBrief virtualDiskBrief, String customerId,
                                                              String clusterId, string virtualMachineSystemId, out List<VirtualDiskInfo> virtualDisks)
        {
            return ItemLevelRestoreListVirtualDisksV7(backupLocationBrief, virtualDiskBrief, customerId, clusterId, virtualMachineSystemId, BackupVersionFormat.Undefined, out virtualDisks);
        }

        /// <summary>
        /// Lists the virtual disks inside a backup through Session.Instance.FlrConnectedToHost. The
        /// format check runs first. The JSON timestamp string from virtualDiskBrief is then
        /// deserialized to a DateTime while the call arguments are built, so a malformed value
        /// throws before the agent is reached. virtualDisks is null when no agent result was
        /// produced.
        /// </summary>
        public ServiceReturn ItemLevelRestoreListVirtualDisksV7(BackupLocationBrief backupLocationBrief, ListVirtualDiskBrief virtualDiskBrief, string customerId,
                                                                string clusterId, string virtualMachineSystemId, BackupVersionFormat backupVersion, out List<VirtualDiskInfo> virtualDisks)
        {
            List<VirtualDiskInfo> listedDisks = null;

            ServiceReturn listVirtualDisksResult = null;

            ClientMethodInvokeWrapper(serviceProxy =>
            {
                if (!backupVersion.IsLatestBackupVersionFormat())
                {
                    throw new BackupFormatNotSupportedException(backupVersion);
                }

                listVirtualDisksResult =
                serviceProxy.ItemLevelRestoreListVirtualDisksV7(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost, backupLocationBrief.MapBackupLocation(),
                    virtualDiskBrief.SerializedBackupVersionExtraInfo, virtualDiskBrief.VirtualDiskPath,
                    JsonConvert.DeserializeObject<DateTime>(virtualDiskBrief.UtcTimeStamp), virtualDiskBrief.Password,
                    virtualDiskBrief.Encrypted, out listedDisks, virtualDiskBrief.HostType, customerId, clusterId, virtualMachineSystemId);
            });

            virtualDisks = listedDisks;

            return listVirtualDisksResult == null ? new ServiceReturn((ReturnResult)ServiceReturnResult.FatalError) : new ServiceReturn((ReturnResult)listVirtualDisksResult.ReturnResult, listVirtualDisksResult.ReturnMessage);
        }
        #endregion
    }
}
