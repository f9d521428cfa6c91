/*
 * Forwards part of the user interface's requests to the agent service and turns each reply into a
 * SimpleResponse: compression and deduplication charts, the data verification setting and report,
 * dismissing an affected virtual machine, saving and discovering excluded drives, a snapshot
 * check, and starting an error report transfer in the background. Each public method opens a
 * connection through this.proxy using the connection details and session token held in
 * Session.Instance. Results are captured in locals assigned inside the connection callback and
 * read after the call returns. Any exception is logged through logProvider and mapped to a failure
 * with ServiceReturnResult.UncaughtException.
 */
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.ExcludedDrives.Rest;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Base;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Constants;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Constants;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.ServiceModel;
using System.Reflection;
using Microsoft.Win32;
using File = System.IO.File;
using Path = System.IO.Path;
using System.Collections;
using System.Diagnostics;
using System.ComponentModel;
using HostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService, IUserInterfaceProduct, IUserInterfaceConnectivity, IUserInterfaceJobHandling, IUserInterfaceDashboard, IUserInterfaceHosts, IUserInterfaceVirtualMachineSummary, IUserInterfaceReporting, IUserInterfaceNotifications, IUserInterfaceBackupScheduling, IUserInterfaceSandboxRestore, IUserInterfaceBackupLocationPools, IUserInterfaceBackupLocations, IUserInterfaceBackupRetention, IUserInterfaceDriveExclusion, IUserInterfaceFileExplorer, IUserInterfaceMasterEncryptionKey, IUserInterfaceRestore, IUserInterfaceFileLevelRestore, IUserInterfaceInstantBoot, IUserInterfaceExchangeItemLevelRestore, IUserInterfaceNotificationSettings, IUserInterfaceOffsiteCopySettings, IUserInterfaceStartFromScratch, IUserInterfaceFreeSpaceWizard, IUserInterfaceRdfShrink, IUserInterfaceLicensing, IUserInterfaceCentralMonitoringConsole, IUserInterfaceLiveChat, IUserInterfaceErrorReporting, IUserInterfaceAdvancedSettings, IUserInterfaceCloudManagementConsole, IUserInterfaceDataVerification, IUserInterfaceMaintenance, IUserInterfaceReplication, IUserInterfaceProxySettings, IUserInterfaceProfileMigration
    {
        /// <summary>
        /// Fetches compression chart data from the agent's generic extended log summary, typed as
        /// CompressionChart, and returns it as JSON. Agent errors become failure code 406 and
        /// thrown exceptions become 407.
        /// </summary>
        public SimpleResponse PlotCompression(ChartQueryBrief chartQueryBrief)
        {
            try
            {
                // The incoming brief is converted to the agent's query type before the connection
                // opens, so a mapping exception skips the agent call entirely and lands in the
                // catch.
                var chartQuery = ChartMapper.Map(chartQueryBrief);

                ServiceReturn<List<CompressionChart>> plotResult = null;
                List<CompressionChart> compressionCharts = null;

                // Uses ServiceTimeoutType.Long, unlike the settings calls below, which take the
                // default timeout. If the callback never runs, plotResult stays null and reading
                // ReturnResult below throws, so the catch returns failure code 407.
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => { plotResult = serviceProxy.GetExtendedLogSummary<CompressionChart>(Session.Instance.SessionToken, chartQuery); compressionCharts = plotResult.ReturnData; }, null, ServiceTimeoutType.Long);

                if (plotResult.ReturnResult != ServiceReturnResult.NoErrors)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_406", plotResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, plotResult);
                }

                // Each agent chart is mapped back through the ChartMapper.Map overload for chart
                // items, then the sequence is serialized. If ReturnData is null on success, Select
                // throws and the catch returns code 407.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(compressionCharts.Select(ChartMapper.Map)));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_407", ServiceReturnResult.UncaughtException);
            }
        }

        /// <summary>
        /// Does the same as PlotCompression, but with DeduplicationRatioChart as the type argument
        /// and failure codes 427 for agent errors and 428 for exceptions.
        /// </summary>
        public SimpleResponse PlotDeduplicationRatio(ChartQueryBrief chartQueryBrief)
        {
            try
            {
                var chartQuery = ChartMapper.Map(chartQueryBrief);

                ServiceReturn<List<DeduplicationRatioChart>> plotResult = null;
                List<DeduplicationRatioChart> deduplicationRatioCharts = null;

                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => { plotResult = serviceProxy.GetExtendedLogSummary<DeduplicationRatioChart>(Session.Instance.SessionToken, chartQuery); deduplicationRatioCharts = plotResult.ReturnData; }, null, ServiceTimeoutType.Long);

                if (plotResult.ReturnResult != ServiceReturnResult.NoErrors)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_427", plotResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, plotResult);
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(deduplicationRatioCharts.Select(ChartMapper.Map)));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_428", ServiceReturnResult.UncaughtException);
            }
        }


        /// <summary>
        /// Returns the agent's data verification flag as a serialized DataVerificationSettingBrief.
        /// Both failure paths use code 438, so callers cannot tell an agent error from an exception
        /// by code alone.
        /// </summary>
        public SimpleResponse GetDataVerificationSettings()
        {
            try
            {
                var setting = new DataVerificationSettingBrief();
                ServiceReturn<bool> callResult = null;

                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => { callResult = serviceProxy.ConfigDataGetDataVerificationSettings(Session.Instance.SessionToken); });

                // The flag is copied only on success; on failure the brief keeps its default, but
                // that brief is not returned, because the failure branch below is taken instead.
                if (callResult.ReturnResult == ServiceReturnResult.NoErrors)
                {
                    setting.DataVerificationSettingEnabled = callResult.ReturnData;
                }

                return callResult.ReturnResult != ServiceReturnResult.NoErrors
                ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_438", callResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name)
                : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(setting));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_438", ServiceReturnResult.UncaughtException);
            }
        }

        /// <summary>
        /// Passes the enabled flag to the agent, and on success returns the literal string
        /// "true" as the success payload.
        /// </summary>
        public SimpleResponse SetDataVerificationSettings(DataVerificationSettingBrief dataVerificationSettingBrief)
        {
            try
            {
                ServiceReturn callResult = null;

                // The brief is read inside the callback, so a null argument throws there and, if
                // the exception reaches the catch, gives failure code 439.
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => { callResult = serviceProxy.ConfigDataSetDataVerificationSettings(Session.Instance.SessionToken, dataVerificationSettingBrief.DataVerificationSettingEnabled); });
                if (callResult.ReturnResult != ServiceReturnResult.NoErrors)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_439", callResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, callResult);
                }
                return ResponseMapper.MapSuccess("true");
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_439", ServiceReturnResult.UncaughtException);
            }
        }


        /// <summary>
        /// Asks the agent for backup location verification statuses and maps an agent error to
        /// failure code 440. On success it makes a second agent call for user- and agent-initiated
        /// verification results, and the response is the serialized
        /// backupLocationVerificationStatusBriefs list.
        /// </summary>
        public SimpleResponse GetDataVerificationReport()
        {
            try
            {
                List<BackupLocationVerificationStatus> backupLocationVerificationStatuses = null;
                var backupLocationVerificationStatusBriefs = new List<BackupLocationVerificationStatusBrief>();

                ServiceReturn<List<BackupLocationVerificationStatus>> callResult = null;

                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => { callResult = serviceProxy.GetBackupLocationVerificationStatuses(Session.Instance.SessionToken); });

                // The second connection is opened only when the first call succeeded. Its own
                // result is not checked when choosing between success and failure.
                if (callResult.ReturnResult == ServiceReturnResult.NoErrors)
                {
                    ServiceReturn<List<DataVerificationResult>> jobCallResult = null;
                    this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => { jobCallResult = serviceProxy.GetUserAndAgentInitiatedDataVerificationResults(Session.Instance.SessionToken); });
                }

                return callResult.ReturnResult != ServiceReturnResult.NoErrors
                ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_440", callResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, callResult)
                : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(backupLocationVerificationStatusBriefs));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_440", ServiceReturnResult.UncaughtException);
            }
        }

        /// <summary>
        /// Tells the agent to dismiss a virtual machine's corruption notice for one system id and
        /// cluster id at the given corrupted-version time. On success the payload is the JSON
        /// literal true; agent errors and exceptions both use code 441.
        /// </summary>
        public SimpleResponse DismissAffectedVirtualMachine(AffectedVirtualMachineBrief affectedVirtualMachineBrief)
        {
            try
            {
                var callResultValue = false;
                ServiceReturn callResult = null;

                // The date string is parsed with the invariant culture and then marked
                // DateTimeKind.Local without shifting the clock value. For example, a string with
                // no offset keeps its hour and minute unchanged. A string with an offset is first
                // converted to local time by DateTime.Parse. An unparseable string throws
                // FormatException inside the callback.
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => { callResult = serviceProxy.DismissAffectedVirtualMachine(Session.Instance.SessionToken, affectedVirtualMachineBrief.VirtualMachineSystemId, affectedVirtualMachineBrief.ClusterId, DateTime.SpecifyKind(DateTime.Parse(affectedVirtualMachineBrief.LatestCorruptedVersionDate, CultureInfo.InvariantCulture), DateTimeKind.Local)); });

                if (callResult.ReturnResult == ServiceReturnResult.NoErrors)
                {
                    callResultValue = true;
                }



                return callResult.ReturnResult != ServiceReturnResult.NoErrors
                ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_441", callResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, callResult)
                : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(callResultValue));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_441", ServiceReturnResult.UncaughtException);
            }
        }

        /// <summary>
        /// Saves the excluded virtual disks for one virtual machine and returns that machine's id.
        /// When the brief has no id, a stub machine is first created under a new GUID. Create
        /// errors map to code 177, update errors to 178, and exceptions to 179.
        /// </summary>
        public SimpleResponse UpsertVmExcludedDrives(BackupSettingsBrief backupSettingsBrief)
        {
            try
            {
                var createVms = new List<VirtualMachineDei>();
                var updateVms = new List<string>();
                // An empty or null id means a new machine. The generated GUID is written back into
                // the brief, so the success response returns the new id and the stub built from
                // the brief carries it too.
                if (string.IsNullOrEmpty(backupSettingsBrief.VirtualMachineId))
                {
                    backupSettingsBrief.VirtualMachineId = Guid.NewGuid().ToString();
                    updateVms.Add(backupSettingsBrief.VirtualMachineId);
                    createVms.Add(VirtualMachineMapper.GetStub(backupSettingsBrief));
                }
                else
                {
                    // An existing machine is only updated. createVms stays empty, yet
                    // ConfigCreateVirtualMachines is still called below with that empty list.
                    updateVms.Add(backupSettingsBrief.VirtualMachineId);
                }

                var createError = false;
                var updateError = false;
                ServiceReturn createResult = null;
                ServiceReturn updateResult = null;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        IEnumerable<KeyValuePair<string, HostVmIdentifier>> existingHostVmIds;
                        // Creation must succeed before the exclusions are written, so the update
                        // never targets a stub that failed to be created. The existingHostVmIds
                        // output is not used by this method.
                        createResult = serviceProxy.ConfigCreateVirtualMachines(Session.Instance.SessionToken, createVms, false, out existingHostVmIds);
                        if (createResult.ReturnResult == ServiceReturnResult.NoErrors)
                        {
                            // updateVms always holds exactly one id: either the new GUID or the
                            // caller's id. The whole ExcludedVirtualDiskList is sent for it.
                            updateResult = serviceProxy.ConfigUpsertVirtualMachineExcludedDrives(
                                Session.Instance.SessionToken,
                                updateVms,
                                backupSettingsBrief.ExcludedVirtualDiskList);
                            if (updateResult.ReturnResult != ServiceReturnResult.NoErrors)
                            {
                                updateError = true;
                            }
                        }
                        else
                        {
                            createError = true;
                        }
                    });


                // The create error is checked first. Because the update runs only after a
                // successful create, at most one of the two flags can be true.
                if (createError)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_177",
                        createResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        "",
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        createResult);
                }

                if (updateError)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_178",
                        updateResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        "",
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        updateResult);
                }

                return ResponseMapper.MapSuccess(backupSettingsBrief.VirtualMachineId);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_179", ServiceReturnResult.UncaughtException);
            }
        }

        /// <summary>
        /// Asks the agent for the virtual disks of one machine and returns the machine id together
        /// with the disk paths as a serialized VirtualDisksResult. A discovery error maps to code
        /// 181 and an exception to 183.
        /// </summary>
        public SimpleResponse DiscoverVirtualMachineDrives(BackupSettingsBrief backupSettingsBrief)
        {
            try
            {
                // The list starts empty and is replaced by the out parameter only if the callback
                // runs, so the path projection below has a list even if no discovery happened.
                var virtualDisks = new List<VirtualDisk>();
                var hostError = false;
                var discoveryError = false;
                var hostResult = new ServiceReturn();
                var discoveryResult = new ServiceReturn();
                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        discoveryResult = serviceProxy.DiscoverVirtualMachineDrives(
                            Session.Instance.SessionToken,
                            backupSettingsBrief.VirtualMachineId,
                            out virtualDisks);
                        if (discoveryResult.ReturnResult != ServiceReturnResult.NoErrors)
                        {
                            discoveryError = true;
                        }
                    });

                // Only VirtualDiskPath is kept from each disk. The projection runs before the
                // error checks, so a null out value from a failed call throws here and goes to the
                // catch.
                var virtualDiskPaths = virtualDisks.Select(o => o.VirtualDiskPath).ToList();

                // hostError and hostResult are never changed after their initialization in this
                // method, so this branch uses the initial values.
                if (hostError)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_180",
                        hostResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        "",
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        hostResult);
                }

                if (discoveryError)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_181",
                        discoveryResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        "",
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        discoveryResult);
                }

                return ResponseMapper.MapSuccess(
                    JsonConvert.SerializeObject(
                        new VirtualDisksResult
                        {
                            VirtualMachineId = backupSettingsBrief.VirtualMachineId,
                            VirtualDiskPaths = virtualDiskPaths
                        }));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_183", ServiceReturnResult.UncaughtException);
            }
        }

        /// <summary>
        /// Returns the agent's snapshot check for a host and machine as a JSON boolean. The check
        /// is called without the session token, and its availability and error-list outputs are
        /// discarded.
        /// </summary>
        public SimpleResponse SnapshotExists(string hostId, string virtualMachineSystemId)
        {
            try
            {
                // Stays false if the callback never assigns it, so the response then reports no
                // snapshots rather than failing.
                var hasSnapshots = false;
                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        FileLevelRestoreAvailability fe;
                        List<Exception> cmnerr;
                        hasSnapshots = serviceProxy.SnapshotExists(hostId, virtualMachineSystemId, out fe, out cmnerr);
                    });
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(hasSnapshots));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_183", ServiceReturnResult.UncaughtException);
            }
        }

        #region IUserInterfaceInterface

            #region Error Reporting

                /// <summary>
                /// Has no access modifier, so it is private to this class. It is declared for
                /// transfer completion notifications and is not raised in the code shown here.
                /// </summary>
                event EventHandler<TransferCompletedEventArgs> TransferCompletedHandler;

                /// <summary>
                /// Its signature matches TransferErrorReport, which takes the AsyncOperation and
                /// returns a TransferCompletedSerializable, so that method can be run through
                /// BeginInvoke.
                /// </summary>
                private delegate TransferCompletedSerializable TransferErrorReportDelegate(AsyncOperation op);

                /// <summary>
                /// Starts TransferErrorReport on a background thread and returns at once. On a
                /// synchronous failure, it puts the session's error report state into a finished,
                /// unsuccessful state.
                /// </summary>
                private void TransferErrorReportAsync()
                {
                    try
                    {
                        // AsyncOperationManager.CreateOperation captures the current
                        // SynchronizationContext, so work posted through this operation runs on
                        // the thread that started the transfer. The user state is 0.
                        AsyncOperation op = AsyncOperationManager.CreateOperation(0);
                        // The delegate is also passed as the state object of BeginInvoke, so
                        // TransferErrorReportCallback receives the same delegate instance that
                        // started the call.
                        TransferErrorReportDelegate transferErrorReport = TransferErrorReport;

                        // Invoke the delegate asynchronously. 
                        transferErrorReport.BeginInvoke(op, TransferErrorReportCallback, transferErrorReport);
                    }
                    catch (Exception ex)
                    {
                        // Sets ready to true, the path to null and the result to false together.
                        // Code reading these session flags sees a completed attempt with no report
                        // file, instead of waiting on a transfer that never started.
                        Session.Instance.LocalErrorReportReady = true;
                        Session.Instance.LocalErrorReportPath = null;
                        Session.Instance.LocalErrorReportResult = false;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                    }
                }

            #endregion

        #endregion
    }
}
