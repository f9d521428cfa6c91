/*
 * Carries out the UI service's backup-settings, guest-agent, live-chat and error-report requests.
 * Most of them talk to the agent service through this.proxy.OpenConnection: a delegate stores each
 * call's result in a local, and the method checks that local once the connection returns. Results
 * come back as SimpleResponse objects built by ResponseMapper, and caught exceptions are traced
 * and mapped to a general error. Error reporting runs in stages that share state on
 * Session.Instance. InitiateErrorReportGeneration clears the local report flags and asks the agent
 * to build a report. TransferErrorReportAsync then downloads that report segment by segment on a
 * background thread, and the completion handler writes the outcome back to the session.
 */
namespace Lannoto.UI.Service
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel;
    using Lannoto.Agent.Interface.Data;
    using Lannoto.Agent.Proxy;
    using Lannoto.Base.IO;
    using Lannoto.Base.Security;
    using Lannoto.Base.Utilities.DataSerializers;
    using Lannoto.Contracts.Data.ActiveBackup;
    using Lannoto.Contracts.Data.Backup;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Config.DatabaseMappings;
    using Lannoto.Contracts.Data.Diagnostics;
    using Lannoto.Contracts.Data.ErrorReport;
    using Lannoto.Contracts.Data.FileLevelRestore;
    using Lannoto.Contracts.Data.Installers;
    using Lannoto.Contracts.Data.InstantRecovery;
    using Lannoto.Contracts.Data.Licensing;
    using Lannoto.Contracts.Interfaces.Diagnostics;
    using Lannoto.Contracts.Interfaces.Licensing;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.ProfileFolder;
    using Lannoto.Resources.Strings;
    using Lannoto.UI.Service.Helpers;
    using Lannoto.UI.Service.Interface;
    using Lannoto.UI.Service.Interface.Dto;
    using Lannoto.UI.Service.Mappers;

    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Upserts the VMs backup settings on the DB, creates stubs in the DB if necessary
        /// </summary>
        /// <param name="backupSettingsBriefs">Backup settings for edited/created VMs</param>
        /// <param name="resetFlagBriefs">Reset flag setting for edited/created VMs</param>
        /// <returns>If an error occurs, returns it's details, otherwise empty</returns>
        public SimpleResponse UpsertVirtualMachineBackupSettings(List<BackupSettingsBrief> backupSettingsBriefs, List<ResetFlagBrief> resetFlagBriefs)
        {
            SimpleResponse response;
            try
            {
                // Every brief is added to backupSettingsToUpdate under its VirtualMachineId, and a
                // brief without an id also gets a stub in backupSettingsToCreate. If two briefs
                // share an id, Dictionary.Add throws and the outer catch returns the _135 failure.
                var backupSettingsToUpdate = new Dictionary<string, VirtualMachineBackupSettingsDei>();
                // The keys are the stubs from GetStub, typed as object and cast to
                // VirtualMachineDei when sent. Only these keys are passed to
                // ConfigCreateVirtualMachines.
                var backupSettingsToCreate = new Dictionary<object, VirtualMachineBackupSettingsDei>();
                var clusterHostVmIdentifiers = new List<ClusterHostVmIdentifier>();

                foreach (var b in backupSettingsBriefs)
                {
                    if (string.IsNullOrEmpty(b.VirtualMachineId))
                    {
                        // The id is assigned to the brief itself before both mapping calls, so the
                        // stub, its settings and the update entry all carry the same new GUID. For
                        // example, a brief with an empty id gets a fresh GUID string, a stub under
                        // it, and an update entry keyed by that string.
                        b.VirtualMachineId = Guid.NewGuid().ToString();
                        backupSettingsToCreate.Add(Mappers.VirtualMachineMapper.GetStub(b), Mappers.VirtualMachineMapper.MapBackupSettings(b));
                    }

                    backupSettingsToUpdate.Add(b.VirtualMachineId, Mappers.VirtualMachineMapper.MapBackupSettings(b));
                }

                // The delegate cannot return a response, so it records which step failed in these
                // flags and the results in the locals below, and the method inspects them after
                // the connection closes.
                var createError = false;
                var updateError = false;
                AgentServiceReturn createVirtualMachinesResult = null;
                AgentServiceReturn upsertVirtualMachineBackupSettingsResult = null;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        IEnumerable<KeyValuePair<string, HostVmIdentifier>> createdVirtualMachines;
                        // Creation runs first so that new machines exist before their settings are
                        // upserted. A failure here returns from the delegate, which skips both the
                        // upsert and the reset-flag call.
                        createVirtualMachinesResult = serviceProxy.ConfigCreateVirtualMachines(Session.Instance.SessionToken, backupSettingsToCreate.Select(x => (VirtualMachineDei)x.Key), out createdVirtualMachines);
                        if (createVirtualMachinesResult.ReturnResult != AgentServiceReturnResult.Success)
                        {
                            createError = true;
                            return;
                        }

                        upsertVirtualMachineBackupSettingsResult = serviceProxy.ConfigUpsertVirtualMachineBackupSettings(Session.Instance.SessionToken, backupSettingsToUpdate);
                        if (upsertVirtualMachineBackupSettingsResult.ReturnResult != AgentServiceReturnResult.Success)
                        {
                            updateError = true;
                            return;
                        }

                        // Reset flags are sent only after creation and upsert have both succeeded.
                        clusterHostVmIdentifiers.AddRange(resetFlagBriefs.Select(x => new ClusterHostVmIdentifier { ClusterId = x.ClusterId, HostId = x.HostId, VirtualMachineSystemId = x.VirtualMachineSystemId }));

                        var resetFlagResponse = serviceProxy.ConfigUpsertResetFlagPermissionGranted(Session.Instance.SessionToken, clusterHostVmIdentifiers, true, false, true, true);

                        // A failed reset-flag call is only traced and does not change the
                        // response, which stays a success.
                        if (resetFlagResponse.ReturnResult != AgentServiceReturnResult.Success)
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, resetFlagResponse.ReturnMessage);
                        }
                    },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.VeryLong);

                // Because the delegate stops at its first failure, at most one of the two flags
                // can be set. The creation failure is checked first and carries that call's own
                // result code.
                if (createError)
                {
                    response = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_133", createVirtualMachinesResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, this.logProvider, MethodBase.GetCurrentMethod().Name, createVirtualMachinesResult);
                }
                else if (updateError)
                {
                    response = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_134", upsertVirtualMachineBackupSettingsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, this.logProvider, MethodBase.GetCurrentMethod().Name, upsertVirtualMachineBackupSettingsResult);
                }
                else
                {
                    response = ResponseMapper.MapSuccess(string.Empty);
                }
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                // Any exception, including a duplicate id or a failed connection, becomes a
                // general-error _135 failure and the exception itself is only traced.
                response = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_135", AgentServiceReturnResult.GeneralError);
            }

            return response;
        }

        /// <summary>
        /// Request agent deployment
        /// </summary>
        /// <param name="backupSettingsBriefs">Objet containing all necessary information for the guest deployment</param>
        /// <returns>If an error occurs, returns it's details, otherwise empty</returns>
        public SimpleResponse PushVssAgent(List<BackupSettingsBrief> backupSettingsBriefs)
        {
            try
            {
                AgentServiceReturn result = null;

                // Builds one install parameter per brief. The username and domain are trimmed, the
                // password is passed as given, and an empty or null domain becomes null. A null
                // username throws here, which the catch maps to the 403 failure.
                var parameters = backupSettingsBriefs.Select(backupSettingsBrief => new VssAgentInstallParameters
                {
                    Credentials = new NetworkCredential(null, backupSettingsBrief.VssAgentUsername.Trim(), backupSettingsBrief.VssAgentPassword, string.IsNullOrEmpty(backupSettingsBrief.VssAgentDomain) ? null : backupSettingsBrief.VssAgentDomain.Trim()),
                    HostId = backupSettingsBrief.HostId,
                    VmDbId = backupSettingsBrief.VirtualMachineId,
                    VmSystemId = backupSettingsBrief.VirtualMachineSystemId
                }).ToList();

                // A single InstallGuestAgent call carries the parameters for all briefs together.
                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy => { result = serviceProxy.InstallGuestAgent(Session.Instance.SessionToken, parameters); },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.Long);

                // Any non-success result is reported as GeneralError under 403, so the agent's own
                // result code is not passed on to the caller. If the delegate never assigned
                // result, reading it throws and the catch returns the same failure.
                return result.ReturnResult == AgentServiceReturnResult.Success ? ResponseMapper.MapSuccess(string.Empty) : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_403", AgentServiceReturnResult.GeneralError);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_403", AgentServiceReturnResult.GeneralError);
            }
        }

        /// <summary>
        /// Retrieve chat parameters and check it the live chat is available
        /// </summary>
        /// <param name="licenseValue">Int value for the license edition</param>
        /// <returns>Chat parameters and a flag to confirm chat availability</returns>
        public SimpleResponse RetrieveLiveChatStatus(int licenseValue)
        {
            try
            {
                // The integer is cast to the enum without a range check, so a value that matches
                // no edition is passed on as it is.
                var licenseEdition = (LicenseKeyEdition)licenseValue;
                var liveChatBrief = LiveChatMapper.Map(this.providerFactory.SupportProvider.RetrieveLiveChatInformation(licenseEdition));

                // On success the response payload is the JSON text of the mapped live-chat brief.
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(liveChatBrief));
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_400", AgentServiceReturnResult.GeneralError);
            }
        }

        /// <summary>
        /// Resets and then disposes the exchange process and closes the file-level-restore virtual
        /// disk, all over one connection. Each result is checked after the connection returns.
        /// Failures are only traced and never thrown, and the session's exchange tree cache is
        /// replaced in every case except an exception.
        /// </summary>
        private void DisposeFlrAndExchange()
        {
            try
            {
                AgentServiceReturn exchangeResetReturnResult = null,
                    exchangeDisposeReturnResult = null,
                    flrCloseVirtualDiskResult = null;
                var resetSuccess = false;
                var disposeSuccess = false;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        var resetReturnMessage = string.Empty;
                        exchangeResetReturnResult = serviceProxy.ExchangeReset(out resetSuccess, out resetReturnMessage);
                        exchangeDisposeReturnResult = serviceProxy.ExchangeDispose(out disposeSuccess);
                        flrCloseVirtualDiskResult = serviceProxy.FlrCloseVirtualDisk(Session.Instance.SessionToken);
                    },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.Long);

                // The null check covers the case where the delegate did not run. Otherwise a step
                // counts as failed when either the call result or its out flag reports failure.
                if (exchangeResetReturnResult != null && (exchangeResetReturnResult.ReturnResult != AgentServiceReturnResult.Success || (resetSuccess == false)))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "The exchange process failed to reset.");
                }

                if (exchangeDisposeReturnResult != null && (exchangeDisposeReturnResult.ReturnResult != AgentServiceReturnResult.Success || (disposeSuccess == false)))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "The exchange process failed to be disposed.");
                }

                // Cleared whatever the outcome, so exchange nodes from the closed session are not
                // shown again.
                Session.Instance.ExchangeSubNodes = new Dictionary<string, ExchangeTreeNode>();

                if (flrCloseVirtualDiskResult != null && (flrCloseVirtualDiskResult.ReturnResult != AgentServiceReturnResult.Success))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "File Level Restore failed to unlock the disk.");
                }
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
            }
        }

        public SimpleResponse InitiateErrorReportGeneration(ErrorReportRequestBrief errorReportRequestBrief)
        {
            try
            {
                // Clears any earlier abort, so that the IsAborted checks in TransferErrorReport do
                // not cancel this new report.
                this.providerFactory.ErrorReportUiManager.SetAborted(false);
                var reportResult = new AgentServiceReturn();
                // Marks the local report as pending. It stays not ready until
                // ErrorReportTransferCompleted or the catch in TransferErrorReportAsync sets
                // LocalErrorReportReady back to true.
                Session.Instance.LocalErrorReportReady = false;
                Session.Instance.LocalErrorReportPath = null;
                string country = string.Empty,
                    licenseKeys = string.Empty,
                    platform = string.Empty;
                var licenseIssue = false;
                // Premium is the default edition name. It is replaced only when a current license
                // is found and ProvideRequiredLicenses succeeds. For example, if CurrentLicense
                // returns false, the report carries licenseIssue true, edition "Premium" and empty
                // license keys.
                var editionName = Enum.GetName(typeof(LicenseKeyEdition), LicenseKeyEdition.Premium);

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        var releaseTypes = new List<ProductReleaseType>
                        {
                            ProductReleaseType.Free,
                            ProductReleaseType.Premium,
                        };
                        var editions = new List<LicenseKeyEdition> { LicenseKeyEdition.Premium, LicenseKeyEdition.Free, LicenseKeyEdition.Server, LicenseKeyEdition.Pro };

                        LicenseKeyEdition edition;
                        string licenseString;
                        platform = serviceProxy.GetSystemPlatform();
                        if (!Licensing.CurrentLicense(serviceProxy, releaseTypes, editions, out edition, out licenseString))
                        {
                            licenseIssue = true;
                        }
                        else
                        {
                            var licenseResult = serviceProxy.ProvideRequiredLicenses(Session.Instance.SessionToken);
                            if (licenseResult.ReturnResult == AgentServiceReturnResult.Success)
                            {
                                var licenses = licenseResult.ReturnValue as List<string>;
                                // The keys are joined with newlines, so a list of "A" and "B"
                                // becomes "A\nB". A ReturnValue that is not a List<string> yields
                                // an empty string.
                                licenseKeys = licenses != null ? string.Join("\n", licenses) : string.Empty;
                                editionName = Enum.GetName(typeof(LicenseKeyEdition), edition);
                            }
                        }
                    },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.VeryLong);

                try
                {
                    // RegionInfo throws for a neutral culture's LCID. In that case the country
                    // stays empty and the error is only traced, so report generation goes on.
                    var info = new System.Globalization.RegionInfo(System.Threading.Thread.CurrentThread.CurrentCulture.LCID);
                    country = info.TwoLetterISORegionName;
                }
                catch (Exception e)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                }

                var includeMsInfo = errorReportRequestBrief.IncludeMsInfo;
                try
                {
                    // If the override file exists, system info is forced off whatever the request
                    // asked for.
                    if (FileOp.Exists(this.providerFactory.ProfileFolderProvider.OverrideErrorReport))
                    {
                        includeMsInfo = false;
                    }
                }
                catch (Exception e)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                }

                // The single IncludeTempFolders flag drives all four temp-folder options. The
                // package name is the trimmed email, so a null email throws and the request ends
                // in the 352 failure.
                var reportSettings = new ReportSettings
                {
                    Excludes = null,
                    IncludeSystemInfo = includeMsInfo,
                    IncludeTempAbs = errorReportRequestBrief.IncludeTempFolders,
                    IncludeTempFlr = errorReportRequestBrief.IncludeTempFolders,
                    IncludeTransferTemp = errorReportRequestBrief.IncludeTempFolders,
                    IncludeTroubleshooterScripts = errorReportRequestBrief.IncludeTroubleshooterScripts,
                    IncludeTemp = errorReportRequestBrief.IncludeTempFolders,
                    PackageFileName = errorReportRequestBrief.Email.Trim()
                };

                var reportUserDetails = new ReportUserDetails
                {
                    Description = errorReportRequestBrief.Description,
                    Email = errorReportRequestBrief.Email,
                    FullName = errorReportRequestBrief.Name,
                    Phone = errorReportRequestBrief.Phone,
                    Ticket = errorReportRequestBrief.TicketNumber,
                    CountryCode = country,
                    Platform = platform,
                    LicenseEdition = editionName,
                    LicenseIssue = licenseIssue,
                    LicenseKeys = licenseKeys,
                    ProductVersion = Session.Instance.ProductVersion
                };

                // A second connection is opened once country, platform and license details have
                // all been gathered.
                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy => { reportResult = serviceProxy.GenerateErrorReport(Session.Instance.SessionToken, reportSettings, reportUserDetails); },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.Long);

                // Session state is set only on success. ErrorReportGenerationInProgress is cleared
                // again by TransferErrorReport after a completed download.
                if (reportResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    Session.Instance.ErrorReportUserDetails = reportUserDetails;
                    Session.Instance.ErrorReportGenerationInProgress = true;
                }

                // On success the payload is the serialized value true, and a failure carries the
                // localized 352 message.
                return reportResult.ReturnResult != AgentServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_352", AgentServiceReturnResult.GeneralError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_352"))
                    : ResponseMapper.MapSuccess(new JsonSerializer().Serialize(true));
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_352", AgentServiceReturnResult.GeneralError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_352"));
            }
        }

        #region transfer error report events

        /// <summary>
        /// Add and remove forward to the same delegate that OnTransferCompleted invokes, so a
        /// handler attached here receives each transfer's outcome and path.
        /// </summary>
        private event EventHandler<TransferCompletedEventArgs> TransferCompletedHandler
        {
            add { this.vz += value; }
            remove { this.vz -= value; }
        }

        /// <summary>
        /// Starts TransferErrorReport on a thread-pool thread through the delegate's BeginInvoke
        /// and returns at once. TransferErrorReportCallback later collects the result and raises
        /// the completion event.
        /// </summary>
        private void TransferErrorReportAsync()
        {
            try
            {
                var async = AsyncOperationManager.CreateOperation(0);
                TransferErrorReportDelegate transferErrorReport = this.TransferErrorReport;
                // The delegate itself is passed as the async state, so the callback can cast it
                // back and call EndInvoke on the same instance.
                transferErrorReport.BeginInvoke(async, this.TransferErrorReportCallback, transferErrorReport);
            }
            catch (Exception e)
            {
                // If the transfer cannot be started, the report is marked ready with a failed
                // result and no path, so anything waiting on LocalErrorReportReady stops waiting.
                Session.Instance.LocalErrorReportReady = true;
                Session.Instance.LocalErrorReportPath = null;
                Session.Instance.LocalErrorReportResult = false;
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
            }
        }

        /// <summary>
        /// Downloads the agent's finished report into a .partial file and moves it to a .zip in the
        /// merged folder. It returns (true, path) only when the last segment reports Completed and
        /// no abort was requested. Every other case, including exceptions, returns (false, "").
        /// </summary>
        internal TransferCompletedSerializable TransferErrorReport(AsyncOperation async)
        {
            try
            {
                // Abort is checked before any folder or file work starts.
                if (this.providerFactory.ErrorReportUiManager.IsAborted())
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Report Aborted - Cancelling UI Transfer.");
                    return new TransferCompletedSerializable(false, string.Empty);
                }

                if (!System.IO.Directory.Exists(this.providerFactory.ProfileFolderProvider.ErrorReportFolderSegment))
                {
                    FolderOp.Create(this.providerFactory.ProfileFolderProvider.ErrorReportFolderSegment);
                }

                if (!System.IO.Directory.Exists(this.providerFactory.ProfileFolderProvider.ErrorReportFolderMerged))
                {
                    FolderOp.Create(this.providerFactory.ProfileFolderProvider.ErrorReportFolderMerged);
                }

                // Both names come from the last segment of the agent report's Directory. For
                // example, a Directory ending in "Report_01" gives "Report_01.partial" in the
                // segment folder and "Report_01.zip" in the merged folder.
                var partPath = System.IO.Path.Combine(this.providerFactory.ProfileFolderProvider.ErrorReportFolderSegment, System.IO.Path.GetFileNameWithoutExtension(Session.Instance.AgentErrorReportDetails.Directory) + ".partial");
                var targetPath = System.IO.Path.Combine(this.providerFactory.ProfileFolderProvider.ErrorReportFolderMerged, System.IO.Path.GetFileNameWithoutExtension(Session.Instance.AgentErrorReportDetails.Directory) + ".zip");
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Downloading Merged Report From Agent.");
                ErrorReportSegmentTransport segmentTransport = null;

                // Create mode truncates a leftover .partial file of the same name, so a download
                // after an earlier incomplete one starts from an empty file rather than
                // continuing past its end.
                using (var fileStream = new System.IO.FileStream(partPath, System.IO.FileMode.Create))
                {
                    OpenConnectionDelegate<Lannoto.Agent.Interface.IAgentService> openConnectionDelegate = null;
                    AgentServiceReturn agentServiceReturn = null;

                    // The first segment comes from GetErrorReportSegmentTransport, and each later
                    // one from GetNextErrorReportSegmentTransport.
                    this.proxy.OpenConnection(
                        Session.Instance.AgentServiceConnectionDetails,
                        serviceProxy => { agentServiceReturn = serviceProxy.GetErrorReportSegmentTransport(Session.Instance.SessionToken, Session.Instance.AgentErrorReportDetails.Id, out segmentTransport); },
                        null,
                        AgentServiceClientManager.AgentServiceTimeoutType.Long);

                    // Each segment with status Moving is written to the file before the next one
                    // is fetched. The loop ends when a call fails, no segment is returned, or the
                    // status changes to anything other than Moving.
                    while (segmentTransport != null && (agentServiceReturn.ReturnResult == AgentServiceReturnResult.Success) && (segmentTransport.Status == ReportStatus.Moving))
                    {
                        fileStream.Write(segmentTransport.Bytes, 0, segmentTransport.Bytes.Length);
                        // The delegate is created on the first pass and reused afterwards, and it
                        // overwrites segmentTransport and agentServiceReturn, which the loop
                        // condition reads.
                        this.proxy.OpenConnection(
                            Session.Instance.AgentServiceConnectionDetails,
                            openConnectionDelegate ?? (openConnectionDelegate = serviceProxy => { agentServiceReturn = serviceProxy.GetNextErrorReportSegmentTransport(Session.Instance.SessionToken, Session.Instance.AgentErrorReportDetails.Id, out segmentTransport); }),
                            null,
                            AgentServiceClientManager.AgentServiceTimeoutType.Long);
                    }
                }

                // With no segment there is nothing to judge, so the method fails and leaves the
                // file for the next Create-mode open to truncate.
                if (segmentTransport == null)
                {
                    return new TransferCompletedSerializable(false, string.Empty);
                }

                // Any final status other than Completed discards the partial download.
                if (segmentTransport.Status != ReportStatus.Completed)
                {
                    if (FileOp.Exists(partPath))
                    {
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting Partial Report.");
                        FileOp.SafeDelete(partPath);
                    }

                    return new TransferCompletedSerializable(false, string.Empty);
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Download Complete.");

                // A second abort check covers an abort requested during the download, so an
                // aborted report is not moved into the merged folder.
                if (this.providerFactory.ErrorReportUiManager.IsAborted())
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Report Aborted - Cancelling UI Transfer.");
                    return new TransferCompletedSerializable(false, string.Empty);
                }

                // UpdateAgentReport receives the final .zip path only after the move, and the
                // in-progress flag is cleared only on this success path.
                FileOp.SafeMove(partPath, targetPath, false);
                this.providerFactory.ErrorReportUiManager.UpdateAgentReport(targetPath);

                Session.Instance.ErrorReportGenerationInProgress = false;

                return new TransferCompletedSerializable(true, targetPath);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return new TransferCompletedSerializable(false, string.Empty);
            }
        }

        /// <summary>
        /// Copies the handler to a local before the null check, so a handler removed between the
        /// check and the call cannot cause a null invocation.
        /// </summary>
        protected void OnTransferCompleted(TransferCompletedEventArgs e)
        {
            var handler = this.vz;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Runs when the background transfer ends. EndInvoke returns the
        /// TransferCompletedSerializable built by TransferErrorReport, whose outcome and path are
        /// passed to the completion event.
        /// </summary>
        private void TransferErrorReportCallback(IAsyncResult ar)
        {
            var del = (TransferErrorReportDelegate)ar.AsyncState;
            var result = del.EndInvoke(ar);
            this.OnTransferCompleted(new TransferCompletedEventArgs(result.Outcome, result.Path));
        }

        /// <summary>
        /// Has the signature of the transfer-completed event and copies the outcome and path to the
        /// session, with LocalErrorReportReady set to true so waiting code can read the result.
        /// </summary>
        private void ErrorReportTransferCompleted(object sender, TransferCompletedEventArgs e)
        {
            try
            {
                Session.Instance.LocalErrorReportReady = true;
                Session.Instance.LocalErrorReportResult = e.Outcome;
                Session.Instance.LocalErrorReportPath = e.Path;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to transfer error report.", ex);
            }
        }

        #endregion
    }
}
