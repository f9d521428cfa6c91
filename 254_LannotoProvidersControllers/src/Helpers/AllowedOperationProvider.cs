/*
 * Runs a set of pre-flight checks that decide whether a job (backup, restore, offsite copy, file
 * restore or express restore) may go ahead on a given host and virtual machine. The result is a
 * list of ErrorMessage entries, which may include warnings. AllowOperation stores the job context
 * in instance fields under a lock and detects the host operating system through a
 * host-type-specific provider. PerformActions then builds an ordered list of check delegates for
 * the operation type and runs them until one returns an Error-severity message. If none does,
 * IsOsSupported adds its verdict. The checks share the stored job, host, providers, a temporary
 * folder and a backup history manager that is loaded at most once per call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Lannoto.Base;
using Lannoto.Base.Errors;
using Lannoto.Base.Errors.ConversionToCodes;
using static Lannoto.Base.IO.Paths;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Compression;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Constants;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Controllers.Common;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.HostManagement.Helpers;
using Lannoto.Providers.Powershell;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Ground.Providers;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Essential.Contracts;
using Lannoto.Store.OnePass;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using static Lannoto.Vmb.SharedContracts.Data.DataTransfer.Treatment;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Renci.SshNet;
using ConnectionsToTest = Lannoto.Contracts.Data.Vmware.ConnectionsToTest;
using MoreLinq;
using IProviderFactory = Lannoto.Contracts.Interfaces.IProviderFactory;
using SourceFileTypes = Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes;

namespace Lannoto.Providers.Controllers.Helpers
{
    /// <summary>
    /// Holds all per-call state in fields, so one instance can only evaluate one job at a time.
    /// AllowOperation serialises callers with a lock on the instance, and every check reads the
    /// fields that call has just assigned.
    /// </summary>
    public class AllowedOperationProvider : IAllowedOperationProvider
    {
        #region constructors

        /// <summary>
        /// A null log provider is replaced by BlankLogProvider, so Log and the logProvider.Trace
        /// calls never need a null check. The factory is stored as given. Per-call fields are left
        /// unset until AllowOperation assigns them. osType starts as Unknown and the timezone value
        /// as DateTime.MinValue.
        /// </summary>
        public AllowedOperationProvider(IProviderFactory providerFactory, ILogProvider logProvider)
        {
            this.providerFactory = providerFactory;
            this.logProvider = logProvider ?? new BlankLogProvider();
            isController = false;
            actionsRequired = new List<Func<ErrorMessage>>();
            lastSuccessForTimezone = DateTime.MinValue;
            osType = HostOperatingSystemType.Unknown;
        }

        #endregion constructors

        #region privates

        /// <summary>
        /// Fills actionsRequired with the checks for the current job's operation type, in the order
        /// they will run. Order matters because PerformActions stops at the first Error, so a
        /// failed licence check keeps the later, slower host queries from running. When
        /// isController is false, or the operation type has no case here (for example InstantBoot
        /// or CdpBackup), the list stays empty and only the OS check in AllowOperation applies.
        /// </summary>
        private void PopulateActions()
        {
            if (!isController)
            {
                return;
            }

            switch (job.JobType.OperationType)
            {
                case JobOperationType.Backup:

                    // Licensing and host connectivity come first for backups. Most of the later
                    // backup checks query the host through the environment providers, which need a
                    // working connection.
                    actionsRequired.Add(CommonCheckLicensing);
                    actionsRequired.Add(CommonCheckHostConnected);
                    actionsRequired.Add(BackupCheckFirstBackupFreeSpaceWarning);
                    actionsRequired.Add(BackupCheckAutomountStatus);
                    actionsRequired.Add(BackupCheckGuestHasNotMigratedHost);
                    actionsRequired.Add(BackupCheckVhdExcludeWithSnapshotStatus);
                    actionsRequired.Add(BackupCheckSystemRestoreStatus);
                    // The timezone check may record the last successful version timestamp in
                    // lastSuccessForTimezone. AllowOperation passes that value out only when every
                    // check passes.
                    actionsRequired.Add(BackupCheckTimezoneProblem);
                    actionsRequired.Add(BackupCheckSnapshotMergeStatus);
                    actionsRequired.Add(BackupCheckIncrementalBackupFlagStatus);
                    actionsRequired.Add(BackupCheckMinimumVirtualDisks);
                    actionsRequired.Add(BackupCheckMissingIsoFiles);
                    // BackupCheckPassthroughDiskStatus removes passthrough disks from the job's
                    // BackupSourceFiles in place. Checks queued after it, and any later consumer
                    // of the job parameters, see the filtered list. Checks queued before it see
                    // the full list.
                    actionsRequired.Add(BackupCheckPassthroughDiskStatus);
                    actionsRequired.Add(BackupCheckMixedCsvNonCsvFilesStatus);
                    actionsRequired.Add(BackupCheckReplicationHost);
                    actionsRequired.Add(CommonCheckVmCompatibility);
                    break;

                case JobOperationType.Restore:

                    actionsRequired.Add(CommonCheckLicensing);
                    actionsRequired.Add(CommonCheckHostConnected);
                    // Loading backup data here means the manager is already populated when
                    // CommonCheckVmCompatibility runs at the end of the restore list.
                    // EnsureBackupdataDownloaded loads it at most once per call.
                    actionsRequired.Add(CommonCheckVmBackupDataAvailable);
                    actionsRequired.Add(RestoreCheckMappedDrive);

                    actionsRequired.Add(CommonCheckVmCompatibility);
                    break;

                case JobOperationType.OffsiteBackup:

                    // Offsite copies skip the host connection test; their checks look at the
                    // licence, the stored backup data and the offsite target.
                    actionsRequired.Add(CommonCheckLicensing);
                    actionsRequired.Add(CommonCheckVmBackupDataAvailable);
                    actionsRequired.Add(OffsiteCheckServerAvailable);
                    actionsRequired.Add(OffsiteCheckEcHash);
                    actionsRequired.Add(OffsiteCheckStartFromScratchStatus);
                    break;

                case JobOperationType.VmFileRestore:

                    actionsRequired.Add(CommonCheckLicensing);
                    actionsRequired.Add(CommonCheckVmBackupDataAvailable);
                    break;

                case JobOperationType.RestoreFull:

                    // A full restore uses the restore-specific mapped-drive check but does not
                    // queue the backup data availability check.
                    actionsRequired.Add(CommonCheckLicensing);
                    actionsRequired.Add(CommonCheckHostConnected);
                    actionsRequired.Add(RestoreCheckMappedDrive);
                    actionsRequired.Add(OffsiteCheckServerAvailable);

                    actionsRequired.Add(CommonCheckVmCompatibility);
                    break;

                case JobOperationType.RestoreByExpress:
                    actionsRequired.Add(CommonCheckLicensing);
                    actionsRequired.Add(CommonCheckVmBackupDataAvailable);
                    break;
            }
        }

        /// <summary>
        /// Adds a non-null message to the list and returns true only when its severity is Error,
        /// which tells PerformActions to stop. Warnings and other severities are kept in the list
        /// but let the remaining checks run. A null message means the check passed and is ignored.
        /// </summary>
        private bool CheckErrorMessage(ErrorMessage errorMessage, List<ErrorMessage> errorMessageList)
        {
            if (errorMessage != null)
            {
                errorMessageList.Add(errorMessage);
                if (errorMessage.Severity == ErrorMessageSeverity.Error)
                {
                    // critical message, stop
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the check list on every call, because the instance is reused and the list would
        /// otherwise keep the previous job's delegates. It returns true as soon as a check yields
        /// an Error, and the checks after it are not run. An exception escaping a check is not
        /// caught here; it ends all remaining checks and reaches the catch in AllowOperation.
        /// </summary>
        private bool PerformActions(List<ErrorMessage> errorMessageList)
        {
            actionsRequired.Clear();
            PopulateActions();
            foreach (Func<ErrorMessage> action in actionsRequired)
            {
                ErrorMessage m = action();
                if (CheckErrorMessage(m, errorMessageList))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Public entry point. It stores the job context in fields, creates the host-type-specific
        /// environment providers, runs the queued checks inside a temporary folder scope and then
        /// applies the OS support check. On any exception the list ends with a single Error message
        /// wrapping that exception, after whatever messages were already collected.
        /// lastSuccessForTimezone is returned only when everything passed; otherwise it stays
        /// DateTime.MinValue.
        /// </summary>
        public void AllowOperation(bool controller, Job pJob, HostBase pHost, VirtualMachineBase pVirtualMachine,
                                                                                VirtualMachineIdentifier vmEntity,
                                                                                BackupLocation pPrimaryBackupLocation,
                                                                                BackupLocation pSecondaryBackupLocation,
                                                                                IStoreQueryOperation storeQueryOperation,
                                                                                out List<ErrorMessage> errorMessageList, out DateTime lastSuccessForTimezone)
        {
            // The lock covers the whole evaluation, including long waits such as the snapshot
            // merge poll. A concurrent caller on the same instance blocks until this call returns
            // instead of overwriting the shared fields mid-check.
            lock (this)
            {
                isController = controller;
                job = pJob;
                host = pHost;
                virtualMachine = pVirtualMachine;
                primaryBackupLocation = pPrimaryBackupLocation;
                secondaryBackupLocation = pSecondaryBackupLocation;
                this.storeQueryOperation = storeQueryOperation;
                VirtualMachineIdentifier = vmEntity;
                // Clearing the history manager and the download flag makes each call load backup
                // data for its own virtual machine, instead of reusing data from a previous job.
                backupHistoryManager = null;
                triedDownloadBackupdata = false;
                this.lastSuccessForTimezone = DateTime.MinValue;
                // Both out parameters are assigned before the try, so every return path, including
                // the early returns and the catch, leaves them defined.
                lastSuccessForTimezone = DateTime.MinValue;
                errorMessageList = new List<ErrorMessage>();
                try
                {
                    // check
                    string hypervConfigVersion = null;
                    if (pHost != null)
                    {
                        switch (pHost.HostType)
                        {
                            case HostType.HyperV:
                                // On the controller the local Hyper-V provider is used; elsewhere
                                // a remote provider is created that is given the log provider.
                                hyperVHostEnvironmentProvider = isController ? providerFactory.GetHyperVLocalHostEnvironmentProvider()
                                                                        : providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider);
                                osType = hyperVHostEnvironmentProvider.GetOperatingSystem(host);
                                // Only Hyper-V supplies a configuration version. For the other
                                // host types hypervConfigVersion stays null, which IsOsSupported's
                                // fallback tolerates.
                                hypervConfigVersion = hyperVHostEnvironmentProvider.GetMaxConfigurationSupportedVersion(host);
                                break;

                            case HostType.VmWare:
                                vmwareHostEnvironmentProvider = providerFactory.GetVmwareHostEnvironmentProvider(logProvider);
                                osType = vmwareHostEnvironmentProvider.GetOperatingSystem(host);
                                // The vSphere provider is kept for the VMware hardware-version and
                                // host-version queries in CommonCheckVmCompatibility.
                                vSphereEnvironmentProvider = providerFactory.VSphereEnvironmentProvider;
                                break;

                            case HostType.Proxmox:
                                // The cast assumes Proxmox hosts carry username/password
                                // credentials; any other credential type throws
                                // InvalidCastException, which the catch below turns into the
                                // ALTERR_ALLOWED_001 Error. The first configured port is used, or
                                // the default value when the list is empty.
                                var cred = (UserAccountCredential)pHost.Credentials;
                                var info = new PasswordConnectionInfo(pHost.HostAddress, pHost.HostPorts.FirstOrDefault(),
                                    cred.Username, cred.Password);
                                // The SSH-backed session is opened only for OS detection and is
                                // disposed straight away. The version detail returned through the
                                // out parameter is discarded.
                                using (var operaInstance = new EnvironmentOpera(info, OperaHelper.ProxmoxOptions))
                                {
                                    PveVersion dummy;
                                    osType = operaInstance.GetOperatingSystem(out dummy, Providers.Ssh.SshCommandProfile.ReasonableSync);
                                }
                                break;
                        }
                    }

                    // The using variable is also stored in the temporaryFolderProvider field,
                    // because EnsureBackupdataDownloaded needs its FolderPath. Backup data can
                    // therefore only be loaded while the checks run inside this block; afterwards
                    // the folder provider is disposed.
                    using (IDisposableTemporaryFolderProvider tempFolderProvider = temporaryFolderProvider = providerFactory.GetIDisposableTempFolderProvider(logProvider))
                    {
                        // This early return leaves the out timezone value at DateTime.MinValue,
                        // because the assignment after the using block is skipped.
                        if (PerformActions(errorMessageList))
                        {
                            Log(MethodInfo.GetCurrentMethod(), "Finished checks with issues");
                            return;
                        }

                        // Runs only after every queued check has finished without an Errored
                        // message. Messages IsOsSupported builds are added to the out list.
                        bool osSupported = IsOsSupported(pJob.ID, hypervConfigVersion, out List<ErrorMessage> osErrorMessageList);
                        // OS messages are appended after the check messages, so the list keeps the
                        // order in which problems were found.
                        errorMessageList.AddRange(osErrorMessageList);
                        if (!osSupported)
                        {
                            Log(MethodInfo.GetCurrentMethod(), "Finished checks with issues");
                            return;
                        }

                        Log(MethodInfo.GetCurrentMethod(), $"Finished checks with no issues");
                    }

                    // Reached only when all checks and the OS check passed. The value is
                    // non-MinValue only if the timezone check recorded a last successful version
                    // timestamp.
                    lastSuccessForTimezone = this.lastSuccessForTimezone;
                }
                catch (Exception e)
                {
                    Log(MethodInfo.GetCurrentMethod(), "Operation not allowed", e);
                    // Any exception from provider setup, a check or the OS check becomes one Error
                    // message. ALTERR_ALLOWED_001 is the message text and the original exception
                    // is its inner exception.
                    ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_ALLOWED_001", e),
                                                                                                                     pJob.ID, GetErrorType());
                    // The host can be null on this path, so the literal string "null" is stored
                    // instead of dereferencing it.
                    errorMessage.HostGuid = pHost == null ? "null" : pHost.ID;
                    errorMessage.HostName = pHost == null ? "null" : pHost.HostName;
                    errorMessage.VmGuid = job.VirtualMachineSystemId;
                    errorMessage.VmName = job.VmName;
                    errorMessage.Severity = ErrorMessageSeverity.Error;
                    errorMessageList.Add(errorMessage);
                }
            }
        }

        /// <summary>
        /// Asks VmbAllowOperationHelper first, keyed by host ID. A false answer means the host is
        /// not supported. A true answer means supported, with no local check. Only when that call
        /// throws does the method fall back to comparing the detected osType against the static
        /// supported lists. Host types other than Hyper-V, VMware and Proxmox fall through the
        /// fallback as supported.
        /// </summary>
        private bool IsOsSupported(string jobId, string hypervConfigVersion, out List<ErrorMessage> errorMessageList)
        {
            errorMessageList = new List<ErrorMessage>();
            try
            {
                if (!VmbAllowOperationHelper.IsHostAllowed(host.ID))
                {
                    logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Cache check Not supported ");
                    return BuildOsNotSupportedException(jobId, out errorMessageList);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(),
                    $"Failed to get result from cached list. We will check locally. " +
                    $"Exception type: {ex.GetType().Name} " +
                    $"Message: {ex.Message}");

                // Hyper-V hosts are checked against the supported list only when their maximum
                // configuration version parses to more than 10. For example "9.0" or "10.0" passes
                // without a list check, while "11.0" requires osType to be in
                // SupportedHypervHosts. Parsing uses the invariant culture, so a dot is always the
                // decimal separator. A non-numeric string throws here, which AllowOperation's
                // catch turns into an Error.
                if (host.HostType == HostType.HyperV && hypervConfigVersion != null && Convert.ToDecimal(hypervConfigVersion, CultureInfo.InvariantCulture) > 10 && !SupportedHostVersions(host.HostType, osType))
                {
                    return BuildOsNotSupportedException(jobId, out errorMessageList);
                }

                if (host.HostType == HostType.VmWare && !SupportedHostVersions(host.HostType, osType))
                {
                    return BuildOsNotSupportedException(jobId, out errorMessageList);
                }

                if (host.HostType == HostType.Proxmox && !SupportedHostVersions(host.HostType, osType))
                {
                    return BuildOsNotSupportedException(jobId, out errorMessageList);
                }
            }

            // Logged for both the cached-answer path and a fallback that found no problem.
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(),
                $"OS {osType} with configuration version {hypervConfigVersion} is supported ");
            return true;
        }

        /// <summary>
        /// Builds the Error message for an unsupported host OS and always returns false, so callers
        /// can return its result directly. The message code depends on the operation type, and the
        /// job's host type is appended after the "|^|" separator as a message argument. Operation
        /// types not listed leave the text as an empty string.
        /// </summary>
        private bool BuildOsNotSupportedException(string jobId, out List<ErrorMessage> errorMessageList)
        {
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Host Id: {host.ID} Os {osType} not support");

            errorMessageList = new List<ErrorMessage>();
            string message = string.Empty;
            // Backups use code 028. Restore, InstantBoot and RestoreByExpress share code 029.
            switch (job.JobType.OperationType)
            {
                case JobOperationType.Backup:
                    message = LannotoMessageCodes.AllowedManager_028 + "|^|" + job.HostType.ToString();
                    break;

                case JobOperationType.Restore:
                case JobOperationType.InstantBoot:
                case JobOperationType.RestoreByExpress:
                    message = LannotoMessageCodes.AllowedManager_029 + "|^|" + job.HostType.ToString();
                    break;
            }

            var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(message),
                                                     jobId, GetErrorType());
            errorMessage.HostGuid = host == null ? "null" : host.ID;
            errorMessage.HostName = host == null ? "null" : host.HostName;
            errorMessage.VmGuid = job.VirtualMachineSystemId;
            errorMessage.VmName = job.VmName;
            errorMessage.Severity = ErrorMessageSeverity.Error;
            errorMessageList.Add(errorMessage);

            return false;
        }

        /// <summary>
        /// Applies only to VMware jobs. For a backup it rejects virtual machines whose hardware
        /// version is 4. For a restore it compares the backed-up VM's hardware version and host OS
        /// with the target host. Failures outside the inner try blocks, such as an empty host
        /// version, parse errors or provider exceptions, are only logged by the outer catch, and
        /// the method returns whatever message was built so far.
        /// </summary>
        private ErrorMessage CommonCheckVmCompatibility()
        {
            ErrorMessage errorMessage = null;
            try
            {
                if (job.HostType == HostType.VmWare)
                {
                    switch (job.JobType.OperationType)
                    {
                        case JobOperationType.Backup:
                            if (job.PreloadedConfig != null && job.PreloadedConfig is BackupPreloadedConfig)
                            {
                                BackupPreloadedConfig backupConfig = job.PreloadedConfig as BackupPreloadedConfig;
                                // The hardware version is taken from the text after the first '-'.
                                // A value such as "x-11" gives 11. A string with no '-' throws
                                // IndexOutOfRangeException, which the outer catch only logs.
                                short hardwareVersion = Convert.ToInt16(vSphereEnvironmentProvider.GetVirtualMachineHardwareVersion(backupConfig.HostMachine, backupConfig.VirtualMachine).Split('-')[1]);

                                try
                                {
                                    // The throw is caught immediately below so it can be turned
                                    // into a coded Error message; this pattern recurs throughout
                                    // the checks.
                                    if (hardwareVersion == 4)
                                    {
                                        throw new Exception(LannotoMessageCodes.AllowedManager_016);
                                    }
                                }
                                catch (Exception e)
                                {
                                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, e, job.ID, GetErrorType());
                                    errorMessage.Severity = ErrorMessageSeverity.Error;
                                }
                            }

                            break;

                        case JobOperationType.Restore:
                            // The restore branch needs the backup history. When no backup data
                            // exists the manager stays null and the check returns no verdict.
                            EnsureBackupdataDownloaded();
                            if (backupHistoryManager == null)
                            {
                                return null;
                            }

                            // find virtual machine backup date
                            RestoreParameters opParams = (RestoreParameters)(job.OperationParameters);
                            // Looks up the history entry whose version timestamp matches the
                            // version chosen for the restore.
                            BackupHistory histEntry = backupHistoryManager.GetHistoryEntry(opParams.VersionTime, Lannoto.Contracts.Data.DataTransfer.TimestampType.VersionTimestamp);

                            // find recipient host version
                            string recipientHostVer = vSphereEnvironmentProvider.GetHostVersion(opParams.RestoreToHost);
                            // The target host's OS type is compared with the OS recorded in the
                            // history entry to detect a restore onto an older platform.
                            HostOperatingSystemType restoreHostOsType = vmwareHostEnvironmentProvider.GetOperatingSystem(opParams.RestoreToHost);

                            // find virtual machine hardware version
                            string vmVersion = histEntry.VirtualMachineHardwareVersion;

                            // These two coded exceptions are thrown outside the inner try, so the
                            // outer catch logs them and the method returns null.
                            if (string.IsNullOrEmpty(recipientHostVer))
                            {
                                throw new Exception(LannotoMessageCodes.AllowedManager_019);
                            }

                            if (string.IsNullOrEmpty(vmVersion))
                            {
                                throw new Exception(LannotoMessageCodes.AllowedManager_020);
                            }

                            // Compatibility is computed before the inner try, so a parse failure
                            // in IsVirtualMachineCompatibleWithHost also reaches only the outer
                            // catch.
                            bool isvirtualMachineCompatibleWithHost = IsVirtualMachineCompatibleWithHost(opParams.RestoreToHost.HostType, recipientHostVer, vmVersion);

                            try
                            {
                                //check if the os of target host is lower then original source host
                                if (histEntry.HostOperatingSystem >= HostOperatingSystemType.VSphere60 && restoreHostOsType < histEntry.HostOperatingSystem)
                                {
                                    throw new Exception(LannotoMessageCodes.AllowedManager_023 + "|^|" + recipientHostVer);
                                }

                                if (!isvirtualMachineCompatibleWithHost)
                                {
                                    throw new Exception(LannotoMessageCodes.AllowedManager_017 + "|^|" + vmVersion + "|^|" + recipientHostVer);
                                }
                            }
                            catch (Exception e)
                            {
                                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, e, job.ID, GetErrorType());
                                errorMessage.Severity = ErrorMessageSeverity.Error;
                            }

                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod(), "Cannot perform allowed operation manager check", ex);
            }

            return errorMessage;
        }

        /// <summary>
        /// Applies only to Backup and OffsiteBackup jobs whose preloaded configuration has the
        /// matching type; every other case returns null. Licence and feature violations are raised
        /// as coded exceptions and turned into a single Error message. Any failure outside those
        /// inner try blocks is only logged.
        /// </summary>
        private ErrorMessage CommonCheckLicensing()
        {
            ErrorMessage errorMessage = null;
            try
            {
                switch (job.JobType.OperationType)
                {
                    case JobOperationType.Backup:
                        if (job.PreloadedConfig != null && job.PreloadedConfig is BackupPreloadedConfig)
                        {
                            BackupPreloadedConfig backupConfig = job.PreloadedConfig as BackupPreloadedConfig;
                            // The licence comes from the job's preloaded configuration rather than
                            // being fetched here.
                            LicenseDetails license = backupConfig.LicenseDetails;

                            try
                            {
                                VerifyLicenseKey(license);

                                // Encryption requested by the VM's backup settings requires a
                                // licence that allows encryption.
                                if (!license.AllowEncryption)
                                {
                                    if (backupConfig.VirtualMachine.BackupSettings.UseEncryption)
                                    {
                                        throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_804);
                                    }
                                }

                                if (!license.AllowCdp)
                                {
                                    // A CDP-triggered backup requires a licence that allows CDP.
                                    if (job.TriggerType == TriggerType.Cdp)
                                    {
                                        throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_810);
                                    }
                                }

                                // Everything in this block, including the cluster lookup and the
                                // host-type switch, is logged as a warning on failure and never
                                // produces a message.
                                try
                                {
                                    HostCluster cluster;

                                    switch (backupConfig.HostMachine.HostType)
                                    {
                                        case HostType.HyperV:
                                            // The cluster is looked up for the configuration's
                                            // host machine using the provider AllowOperation
                                            // created for the job's host.
                                            cluster = hyperVHostEnvironmentProvider.GetCluster(backupConfig.HostMachine);
                                            break;

                                        case HostType.VmWare:
                                            cluster = vmwareHostEnvironmentProvider.GetCluster(backupConfig.HostMachine);
                                            break;

                                        case HostType.Proxmox:
                                            var cred = (UserAccountCredential)backupConfig.HostMachine.Credentials;
                                            var info = new PasswordConnectionInfo(backupConfig.HostMachine.HostAddress,
                                                                                  backupConfig.HostMachine.HostPorts.FirstOrDefault(),
                                                                                  cred.Username, cred.Password);

                                            using (var operaInstance = new EnvironmentOpera(info, OperaHelper.ProxmoxOptions))
                                            {
                                                // Proxmox uses SSH for everything, so SSH is a dependency and will always be available
                                                cluster = operaInstance.GetClusterNodesOrStandaloneNode(Providers.Ssh.SshCommandProfile.ReasonableSync);
                                            }
                                            break;

                                        default:
                                            throw new NotSupportedException();
                                    }

                                    // Without cluster support, only a cluster object with a known
                                    // ClusterType is refused. A null cluster or an Unknown type is
                                    // treated as a standalone host.
                                    if (!license.AllowClusterSupport)
                                    {
                                        if (cluster != null && cluster.ClusterType != ClusterType.Unknown)
                                        {
                                            throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_805);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logProvider.TraceWarning(this, MethodInfo.GetCurrentMethod(), "Cannot check whether cluster support is allowed", ex);
                                }
                            }
                            catch (Exception e)
                            {
                                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, e, job.ID, GetErrorType());
                                errorMessage.Severity = ErrorMessageSeverity.Error;
                            }
                        }

                        break;

                    case JobOperationType.OffsiteBackup:
                        if (job.PreloadedConfig != null && job.PreloadedConfig is OffsiteCopyPreloadedConfig)
                        {
                            OffsiteCopyPreloadedConfig offsiteCopyConfig = job.PreloadedConfig as OffsiteCopyPreloadedConfig;
                            LicenseDetails license = offsiteCopyConfig.LicenseDetails;

                            try
                            {
                                // A VM assigned to more than one offsite pool needs the stricter
                                // multi-location licence check, unless this copy goes to its
                                // top-priority pool. Any doubt in ProcessingTopPriorityOffsiteCopy
                                // counts as not top priority.
                                if (VmConfiguredForMultipleOffsiteLocations(offsiteCopyConfig) && !ProcessingTopPriorityOffsiteCopy(offsiteCopyConfig))
                                {
                                    VerifyLicenseKeyForMultipleOffsiteLocations(license);
                                }
                                else
                                {
                                    VerifyLicenseKey(license);
                                }

                                if (!license.AllowOffsiteCopies)
                                {
                                    throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_806);
                                }

                                // Cloud locations need the cloud backup permission. The S3 case
                                // below maps each S3 provider type to its own licensing code, with
                                // 811 for types not listed.
                                if (secondaryBackupLocation is CloudBackupLocation && !license.AllowCloudBackup)
                                {
                                    throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_809);
                                }

                                if (secondaryBackupLocation is S3BackupLocation s3Location && !license.AllowCloudBackup)
                                {
                                    switch (s3Location.S3Type)
                                    {
                                        case S3BackupLocationType.AWS:
                                            throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_812);
                                        case S3BackupLocationType.AmazonGlacier:
                                            throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_813);
                                        case S3BackupLocationType.Azure:
                                            throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_819);
                                        case S3BackupLocationType.GenericS3:
                                            throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_820);
                                        default:
                                            throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_811);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, e, job.ID, GetErrorType());
                                errorMessage.Severity = ErrorMessageSeverity.Error;
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the inner try blocks, such as a missing JobType.
                // The check then returns null and does not block the job.
                Log(MethodInfo.GetCurrentMethod(), "Cannot perform allowed operation manager check", ex);
            }

            return errorMessage;
        }

        /// <summary>
        /// True only when more than one secondary pool is configured. A null configuration or pool
        /// list counts as a single location.
        /// </summary>
        private bool VmConfiguredForMultipleOffsiteLocations(OffsiteCopyPreloadedConfig preloadedConfig)
        {
            return preloadedConfig?.SecondaryRepositoryPools != null && preloadedConfig.SecondaryRepositoryPools.Count() > 1;
        }

        /// <summary>
        /// Decides whether the pool targeted by this offsite copy has the best priority, where a
        /// lower BackupPriority number ranks higher. Pools without a priority are ignored. Example:
        /// pools with priorities 1 and 2, and the job targets the pool with 2; topPriority ends at
        /// 1 and currentPoolBackupPriority at 2, so the result is false. The method returns false
        /// whenever it cannot decide.
        /// </summary>
        private bool ProcessingTopPriorityOffsiteCopy(OffsiteCopyPreloadedConfig preloadedConfig)
        {
            var operationParameters = job.OperationParameters as OffsiteCopyParameters;
            int topPriority = int.MaxValue;
            int currentPoolBackupPriority = int.MaxValue;
            foreach (BackupLocationPool pool in preloadedConfig.SecondaryRepositoryPools)
            {
                if (pool.BackupPriority != null)
                {
                    if (pool.BackupPriority < topPriority)
                    {
                        topPriority = (int)pool.BackupPriority;
                    }

                    if (pool.ID == operationParameters.OffsiteBackupLocationPoolId)
                    {
                        // A second pool entry with the same ID as the targeted pool makes the
                        // result ambiguous, so the method returns false.
                        if (currentPoolBackupPriority != int.MaxValue)
                        {
                            Log(MethodInfo.GetCurrentMethod(), "Warning: More than one offsite location pools detected with same backup priority. Assuming second offsite location during licensing check.");
                            return false;
                        }
                        currentPoolBackupPriority = (int)pool.BackupPriority;
                    }
                }
            }

            // No pool had a priority, so there is no top pool to compare against.
            if (topPriority == int.MaxValue)
            {
                Log(MethodInfo.GetCurrentMethod(), "Warning: None of the pools the vm is assigned to have backup priority set. Assuming second offsite location during licensing check.");
                return false;
            }

            // The targeted pool was not found among pools with a priority.
            if (currentPoolBackupPriority == int.MaxValue)
            {
                Log(MethodInfo.GetCurrentMethod(), "Warning: Unable to determine backup priority for the currently processed offsite location pool. Assuming second offsite location during licensing check.");
                return false;
            }

            return topPriority == currentPoolBackupPriority;
        }

        /// <summary>
        /// Runs the normal licence validation first, so its errors take precedence. Then only
        /// Server or UnlimitedPlus editions, SPLA2 licences, or an active Essential trial may copy
        /// to more than one offsite location; anything else gets code 814.
        /// </summary>
        private void VerifyLicenseKeyForMultipleOffsiteLocations(LicenseDetails license)
        {
            VerifyLicenseKey(license);

            if (license.Edition != LicenseKeyEdition.Server &&
                license.Edition != LicenseKeyEdition.UnlimitedPlus &&
                !license.Spla2 &&
                !VerifyTrialLicenseForMultipleOffsiteLocations(license))
            {
                throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_814);
            }
        }

        /// <summary>
        /// Returns true only for an Essential edition licence with a trial start date, whose HCI
        /// trial is still running or whose ordinary trial has not expired. Any exception, for
        /// example a missing expiry date read by IsTrialLicenseExpired, is logged and counts as
        /// false.
        /// </summary>
        private bool VerifyTrialLicenseForMultipleOffsiteLocations(LicenseDetails license)
        {
            try
            {
                var hciTrialIsActive = false;
                if (license.HciTrialEndDate != null)
                {
                    // A positive number of days between the HCI trial end and the local current
                    // time means the HCI trial is still active. In that case the ordinary trial
                    // expiry is not consulted.
                    hciTrialIsActive = (license.HciTrialEndDate.Value.Subtract(DateTime.Now).TotalDays > 0);
                }

                if (license.Edition != LicenseKeyEdition.Essential ||
                    license.TrialStartDate == null ||
                    (!hciTrialIsActive && IsTrialLicenseExpired(license)))
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                Log(MethodInfo.GetCurrentMethod(), "Warning: Unable to verify trial license for multiple offsite locations.");
                return false;
            }
        }

        /// <summary>
        /// Throws a coded exception for the first licence rule that fails and returns normally when
        /// all pass; callers turn the exception into an Error message. Essential (trial) editions
        /// are judged only by their trial dates. All other editions go through verification,
        /// deactivation and subscription rules, in that order.
        /// </summary>
        private void VerifyLicenseKey(LicenseDetails license)
        {
            if (license == null)
            {
                throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_800);
            }

            if (license.Edition == LicenseKeyEdition.Essential)
            {
                // An Essential licence without a trial start date cannot be a valid trial.
                if (license.TrialStartDate == null)
                {
                    throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_801);
                }

                var hciTrialIsActive = false;
                if (license.HciTrialEndDate != null)
                {
                    hciTrialIsActive = (license.HciTrialEndDate.Value.Subtract(DateTime.Now).TotalDays > 0);
                }

                // An active HCI trial overrides an expired or not-yet-started ordinary trial.
                if (!hciTrialIsActive && IsTrialLicenseExpired(license))
                {
                    throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_802);
                }
            }
            else
            {
                // Hyperconverged editions that break the node specification are refused before any
                // other rule is checked.
                if (license.Edition == LicenseKeyEdition.EssentialHyperconverged ||
                    license.Edition == LicenseKeyEdition.Hyperconverged)
                {
                    if (license.CannotUseLicenseKeyReason == CannotUseLicenseKeyReason.BreaksNodeSpecification)
                    {
                        throw new Exception(LannotoMessageCodes.BaseBackupController_045);
                    }
                }

                // A licence whose verification state is unknown (null) is treated the same as one
                // that failed verification.
                if (license.Verified == null || license.Verified.Value == false)
                {
                    throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_803);
                }

                // Deactivation is reported with or without a deactivation date under two different
                // codes, and the host name is appended as a message argument.
                if (license.Deactivated && license.DeactivationDate == null)
                {
                    throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_807 + "|^|" + host.HostName);
                }

                if (license.Deactivated && license.DeactivationDate != null)
                {
                    throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_808 + "|^|" + host.HostName);
                }

                // An overdue subscription blocks every licence type, not only subscription
                // licences.
                if (license.SubscriptionStatus == SubscriptionStatus.SubscriptionOverDue)
                {
                    throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_815);
                }

                if (license.Type == LicenseType.Subscription && license.SubscriptionStatus == SubscriptionStatus.LicenseNotLinkedToSubscription)
                {
                    throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_817);
                }

                // For subscription licences the refresh key expiry date is read with Value, so a
                // missing date throws InvalidOperationException and the caller reports it as an
                // Error. An expiry date equal to today's UTC date still passes; only an earlier
                // date blocks.
                if (license.Type == LicenseType.Subscription && license.RefreshKeyExpiryDate.Value < DateTime.UtcNow.Date)
                {
                    throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_816);
                }

                // Any subscription state other than Active or EndOfSubscriptionFinalRenewal blocks
                // a subscription licence with code 818.
                if (license.Type == LicenseType.Subscription &&
                    license.SubscriptionStatus != SubscriptionStatus.Active &&
                    license.SubscriptionStatus != SubscriptionStatus.EndOfSubscriptionFinalRenewal)
                {
                    throw new Exception(LannotoMessageCodes.AllowedManager_LICENSING_818);
                }
            }
        }

        /// <summary>
        /// Treats the trial as unusable when the local current time is after the expiry date or
        /// before the trial start. Example: trial start at day 0 and expiry at day 30; day 31 and
        /// day -1 both count as expired. Day 15 does not. A missing ExpiryDate or TrialStartDate
        /// makes Value throw.
        /// </summary>
        private bool IsTrialLicenseExpired(LicenseDetails license)
        {
            var trialLicenseIsExpiredOrInvalid = false;
            var serverDate = DateTime.Now;
            if (serverDate > license.ExpiryDate.Value || serverDate < license.TrialStartDate.Value)
                trialLicenseIsExpiredOrInvalid = true;
            return trialLicenseIsExpiredOrInvalid;
        }

        /// <summary>
        /// Loads backup data if it has not been tried yet. A null manager afterwards means the
        /// store file was not found, which is reported with code 027 as an Error on the controller
        /// and a Warning elsewhere. Any other loading exception escapes to AllowOperation's catch.
        /// </summary>
        private ErrorMessage CommonCheckVmBackupDataAvailable()
        {
            EnsureBackupdataDownloaded();
            if (backupHistoryManager == null)
            {
                Tracer.Error("Database not found", this, nameof(CommonCheckVmBackupDataAvailable));
                ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoMessageCodes.AllowedManager_027),
                                                                                                                         job.ID, GetErrorType());
                errorMessage.Severity = isController ? ErrorMessageSeverity.Error : ErrorMessageSeverity.Warning;
                return errorMessage;
            }
            return null;
        }

        /// <summary>
        /// Tests the host connection with the provider for its host type, then reads the out flags.
        /// For VMware, an installation ID that does not match the licences gives code 025 if
        /// authentication did not fail. Otherwise code 006 is produced when: on Hyper-V,
        /// isProvisioningDisabled is false; on VMware through a management server, either flag is
        /// false; on VMware directly, isAuthentcationFailed is false. Proxmox results are never
        /// turned into a message here.
        /// </summary>
        private ErrorMessage CommonCheckHostConnected()
        {
            ErrorMessage errorMessage = null;
            try
            {
                bool isProvisioningDisabled = false;
                bool isAuthentcationFailed = false;
                FailedHostConnectionReason requiredCredentialIssue = default(FailedHostConnectionReason);
                string failedHostConnectionDescription = null;

                switch (host.HostType)
                {
                    case HostType.HyperV:
                        hyperVHostEnvironmentProvider.TestHostConnection(host, ConnectionsToTest.ManagementConsoleAndHypervisor, out isProvisioningDisabled,
                                                            out isAuthentcationFailed,
                                                             out requiredCredentialIssue,
                                                             out failedHostConnectionDescription);
                        break;

                    case HostType.VmWare:
                        // VMware hosts reached through a management server are tested only against
                        // the management console; direct hosts are tested against both console and
                        // hypervisor.
                        if (host.UseManagementServerConnection)
                        {
                            vmwareHostEnvironmentProvider.TestHostConnection(host, ConnectionsToTest.ManagementConsoleOnly, out isProvisioningDisabled,
                                                                out isAuthentcationFailed,
                                                                 out requiredCredentialIssue,
                                                                 out failedHostConnectionDescription);
                        }
                        else
                        {
                            vmwareHostEnvironmentProvider.TestHostConnection(host, ConnectionsToTest.ManagementConsoleAndHypervisor, out isProvisioningDisabled,
                                                        out isAuthentcationFailed,
                                                         out requiredCredentialIssue,
                                                         out failedHostConnectionDescription);
                        }
                        break;

                    case HostType.Proxmox:
                        {
                            // This local variable shadows the job field, so the rest of the method
                            // refers to the field as this.job. The installation ID comes from the
                            // backup configuration, or Guid.Empty when the job is not a backup,
                            // and the plugin check is requested only for backups.
                            var job = this.job.PreloadedConfig as BackupPreloadedConfig;
                            var id = job?.SblStoreServiceDetails.InstallationId ?? Guid.Empty;

                            var cred = (UserAccountCredential)host.Credentials;
                            var info = new PasswordConnectionInfo(host.HostAddress, host.HostPorts.FirstOrDefault(),
                                cred.Username, cred.Password);

                            using (var operaInstance = new EnvironmentOpera(info, OperaHelper.ProxmoxOptions))
                            {
                                operaInstance.TestHostConnection(host, id, true, checkPlugin: job != null, out isProvisioningDisabled,
                                                                     out isAuthentcationFailed,
                                                                     out requiredCredentialIssue,
                                                                     out failedHostConnectionDescription,
                                                                     Providers.Ssh.SshCommandProfile.ReasonableSync);
                            }
                            break;
                        }

                    default:
                        throw new NotSupportedException();
                }

                if (host.HostType == HostType.VmWare && !isAuthentcationFailed && requiredCredentialIssue == FailedHostConnectionReason.CurrentInstallationIdDoesNotMatchTheLicences)
                {
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                                          new Exception(LannotoMessageCodes.AllowedManager_025 + "|^|" + host.HostName),
                                                                          this.job.ID, GetErrorType());
                    errorMessage.Severity = ErrorMessageSeverity.Error;
                }

                else if (host.HostType == HostType.HyperV && !isProvisioningDisabled ||
                    host.HostType == HostType.VmWare && host.UseManagementServerConnection &&
                                     (!isProvisioningDisabled || !isAuthentcationFailed) ||
                    host.HostType == HostType.VmWare && !host.UseManagementServerConnection && !isAuthentcationFailed)
                {
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                                               new Exception(LannotoMessageCodes.AllowedManager_006 + "|^|" + host.HostName),
                                                                               this.job.ID, GetErrorType());
                    errorMessage.Severity = ErrorMessageSeverity.Error;
                }
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod(), "Cannot perform allowed operation manager check", ex);
            }

            return errorMessage;
        }

        /// <summary>
        /// Returns null on the controller and only runs the free-space estimate elsewhere. Only a
        /// BackupProvider_112 failure becomes a Warning with code 206, so an estimated shortage
        /// never stops the job by itself. Other failures, including parameters of the wrong type,
        /// are rethrown and then only logged by the outer catch.
        /// </summary>
        private ErrorMessage BackupCheckFirstBackupFreeSpaceWarning()
        {
            ErrorMessage errorMessage = null;
            if (isController)
            {
                return null;
            }
            try
            {
                TreatmentType treatmentType;
                // Chooses the treatment from the two settings: compression and encryption give
                // CompFullEncrypt, compression alone gives CompFull, encryption alone gives
                // Encrypt, and neither gives None.
                if (virtualMachine.BackupSettings.UseCompression)
                    treatmentType = virtualMachine.BackupSettings.UseEncryption ? TreatmentType.CompFullEncrypt : TreatmentType.CompFull;
                else
                    treatmentType = virtualMachine.BackupSettings.UseEncryption ? TreatmentType.Encrypt : TreatmentType.None;

                IBackupProvider backupProvider = providerFactory.GetIBackupProviderSbl(virtualMachine, primaryBackupLocation, logProvider);

                // check if sufficient space is there on primarybackupLocation
                // size calculation is done only on source file paths.
                // dedup check and hence response is also bypassed in this
                // also pass only the files required for backup ignoring the excluded vhds
                BackupParameters param = job.OperationParameters as BackupParameters;
                if (param == null)
                {
                    throw new ArgumentNullException();
                }
                // Passthrough disks are left out because their size is not read from a file path.
                List<string> sourceFiles = param.BackupSourceFiles.Where(backupSourceFile => !SourceFileTypes.IsPassthroughDisk(backupSourceFile.SourcePath)).Select(backupSourceFile => backupSourceFile.SourcePath).ToList();

                try
                {
                    backupProvider.CheckFreeSpace(sourceFiles, treatmentType);
                }
                catch (Exception e)
                {
                    // The check matches the failure by the message code prefix.
                    if (e.Message.StartsWith(LannotoMessageCodes.BackupProvider_112))
                    {
                        // let's create a very simple "feasibility" message
                        errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception(LannotoMessageCodes.AllowedManager_206, e), this.job.ID, GetErrorType());

                        errorMessage.Severity = ErrorMessageSeverity.Warning;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod(), "Cannot perform allowed operation manager check", ex);
            }

            return errorMessage;
        }

        private ErrorMessage BackupCheckSystemRestoreStatus()
        {
            return null;
        }

        /// <summary>
        /// Loads the backup data at most once per AllowOperation call. Only a missing store file is treated as
        /// normal; it leaves the manager null and sets the flag so later checks do not retry. Any
        /// other exception goes to the calling check.
        /// </summary>
        private void EnsureBackupdataDownloaded()
        {
            try
            {
                // Both conditions are needed. The flag stops a retry after a missing store file,
                // and the null test stops a second load after a successful one within the same
                // AllowOperation call.
                if (!triedDownloadBackupdata && backupHistoryManager == null)
                {
                    // Uses the temporary folder created in AllowOperation, so this must run while
                    // that using block is still open.
                    backupHistoryManager = providerFactory.GetIBackupHistoryManagerInstanceSbl(storeQueryOperation, VirtualMachineIdentifier,
                        temporaryFolderProvider.FolderPath, providerFactory.BackupPathProviderV7.BackupDataDbFileName, CancellationToken.None);
                    Tracer.Info("Getting backup data from backup history", this, nameof(EnsureBackupdataDownloaded));

                    // The manager is assigned before this call. If this call throws
                    // StoreFileNotFoundException, the catch resets the manager to null so other
                    // checks see "no data" instead of a half-initialised manager.
                    backupHistoryManager.GetOrCreateBackupData(CancellationToken.None);
                }
            }
            catch (StoreFileNotFoundException)
            {
                Tracer.Info("This might be first backup.", this, nameof(EnsureBackupdataDownloaded));

                // downloadfile does not exist, nothing to do
                backupHistoryManager = null;
                triedDownloadBackupdata = true;
            }
        }

        /// <summary>
        /// Refuses a backup that would not be newer than the last successful one. The newest
        /// successful history entry is compared first with the requested version time, when one is
        /// set, and then with the job's operation time in UTC; an entry equal to or later than
        /// either gives Error 205 with the conflicting timestamp. Example: last success version at
        /// 10:00 UTC and requested version at 09:00 UTC, so the comparison returns at least 0 and
        /// the backup is refused. Any failure becomes Error 103.
        /// </summary>
        private ErrorMessage BackupCheckTimezoneProblem()
        {
            if (job.JobType.OperationType != JobOperationType.Backup)
            {
                throw new NotSupportedException("Timezone check is only for backup operation types. " +
                                                $"{job.JobType.OperationType} is not supported");
            }

            ErrorMessage errorMessage = null;

            // Need to build the backup data db.
            EnsureBackupdataDownloaded();
            // No backup data means this may be the first backup, so there is nothing to compare
            // against.
            if (backupHistoryManager == null)
            {
                // Nothing to do
                return null;
            }

            try
            {
                BackupHistory lastBackupHistory = backupHistoryManager.GetLatestHistoryEntries(1, Vmb.SharedContracts.Data.Controllers.BaseResult.Success, true, null, Sorting.Descending).FirstOrDefault();

                DateTime? versionDateTime = null;
                BackupParameters opParams = (BackupParameters)(job.OperationParameters);
                // A requested version time other than DateTime.MinValue is compared against the
                // last version. Otherwise the last successful version timestamp is recorded so
                // AllowOperation can pass it out.
                if (opParams.VersionTime != DateTime.MinValue)
                {
                    versionDateTime = opParams.VersionTime;
                }
                else if (lastBackupHistory != null)
                {
                    Tracer.Debug($"Found last successful entry with version timestamp {lastBackupHistory.VersionTimestamp} " +
                                 $"and operation timestamp {lastBackupHistory.OperationTimestamp}", this, nameof(BackupCheckTimezoneProblem));
                    lastSuccessForTimezone = lastBackupHistory.VersionTimestamp;
                }

                // The job time is converted to UTC so it can be compared with the stored operation
                // timestamp. For a DateTime of Unspecified kind, .NET treats the value as local
                // time during this conversion.
                DateTime operationTimeUtc = job.OperationTime.ToUniversalTime();

                if (lastBackupHistory != null && versionDateTime.HasValue &&
                    DateTimeComparer.CompareToWithKind(lastBackupHistory.VersionTimestamp, versionDateTime) >= 0)
                {
                    Tracer.Error($"Last successful entry {lastBackupHistory.VersionTimestamp:yyyy'-'MM'-'dd'T'HH':'mm':'ssK} - {lastBackupHistory.VersionTimestamp.Ticks}" +
                        $", version time {versionDateTime.Value:yyyy'-'MM'-'dd'T'HH':'mm':'ssK} - {versionDateTime.Value.Ticks}", this, nameof(BackupCheckTimezoneProblem));

                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception(LannotoMessageCodes.AllowedManager_205 + "|^|" + lastBackupHistory.VersionTimestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                        job.ID,
                        GetErrorType());

                    errorMessage.Severity = ErrorMessageSeverity.Error;
                    return errorMessage;
                }

                // Runs even when the version check was skipped, so a backup whose operation time
                // is not after the last successful one is also refused.
                if (lastBackupHistory != null)
                {
                    if (DateTimeComparer.CompareToWithKind(lastBackupHistory.OperationTimestamp, operationTimeUtc) >= 0)
                    {
                        Tracer.Error($"Last successful operation time {lastBackupHistory.OperationTimestamp:yyyy'-'MM'-'dd'T'HH':'mm':'ssK} - {lastBackupHistory.OperationTimestamp.Ticks}" +
                            $", current operationTime {operationTimeUtc:yyyy'-'MM'-'dd'T'HH':'mm':'ssK} - {operationTimeUtc.Ticks}", this, nameof(BackupCheckTimezoneProblem));

                        errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception(LannotoMessageCodes.AllowedManager_205 + "|^|" + lastBackupHistory.OperationTimestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                            job.ID, GetErrorType());

                        errorMessage.Severity = ErrorMessageSeverity.Error;
                        return errorMessage;
                    }
                }
                else
                {
                    Log(MethodInfo.GetCurrentMethod(), "Backup history is empty");
                }
            }
            catch (Exception ex)
            {
                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception(LannotoMessageCodes.AllowedManager_103 + "|^|" +
                        MethodInfo.GetCurrentMethod().Name, ex), job.ID, GetErrorType());

                errorMessage.Severity = ErrorMessageSeverity.Error;
            }

            return errorMessage;
        }

        /// <summary>
        /// Hyper-V only. An automount status of On is merely logged. Only a failure to query the
        /// status produces Error 008.
        /// </summary>
        private ErrorMessage BackupCheckAutomountStatus()
        {
            ErrorMessage errorMessage = null;
            try
            {
                if (host.HostType == HostType.HyperV)
                {
                    try
                    {
                        if (hyperVHostEnvironmentProvider.CheckAutomountStatus(host) == AutomountStatus.On)
                        {
                            Log(MethodInfo.GetCurrentMethod(), "AUTOMOUNT FOUND ON");
                        }
                    }
                    catch (Exception e)
                    {
                        errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoMessageCodes.AllowedManager_008, e), job.ID,
                                                                              GetErrorType());
                        errorMessage.Severity = ErrorMessageSeverity.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod(), "Cannot perform allowed operation manager check", ex);
            }

            return errorMessage;
        }

        /// <summary>
        /// Hyper-V only. Waits while the VM's snapshots are merging, polling every 10 seconds.
        /// retryCheck starts at 72 and is tested before it is decremented, so the timeout fires
        /// after the 73rd sleep, about 730 seconds. A timeout is an Error on the controller and a
        /// Warning elsewhere. A failed status query becomes Error 104. The instance lock is held
        /// for the whole wait.
        /// </summary>
        private ErrorMessage BackupCheckSnapshotMergeStatus()
        {
            ErrorMessage errorMessage = null;
            try
            {
                if (host.HostType == HostType.HyperV)
                {
                    int retryCheck = 3 * 12 * 2;
                    while (hyperVHostEnvironmentProvider.CheckSnapshotMergeStatus(host, virtualMachine))
                    {
                        Log(MethodInfo.GetCurrentMethod(), "Found machine " + virtualMachine.VirtualMachineName + " merging! Waiting...");
                        // wait for 10 secs
                        Thread.Sleep(10000);

                        if (retryCheck-- < 1)
                        {
                            Log(MethodInfo.GetCurrentMethod(), "Merge wait timeout...");

                            errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoMessageCodes.AllowedManager_208),
                                                                                  job.ID, GetErrorType());
                            errorMessage.Severity = isController ? ErrorMessageSeverity.Error : ErrorMessageSeverity.Warning;
                            // Not allowed and speak to the user
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoMessageCodes.AllowedManager_104 + "|^|" +
                                                                                                  MethodInfo.GetCurrentMethod().Name, ex), job.ID,
                                                                      GetErrorType());
                errorMessage.Severity = ErrorMessageSeverity.Error;
            }

            return errorMessage;
        }

        private ErrorMessage BackupCheckIncrementalBackupFlagStatus()
        {
            ErrorMessage errorMessage = null;
            try
            {
                // Tests the operating system version of the machine running this code, not the
                // Hyper-V host, and skips the check below Windows Server 2012.
                if (!OsEnvironmentHelper.IsWindows2012OrAbove(Lannoto.Common.Utils.AltEnvironment.EnvironmentInfo.Version))
                {
                    Log(MethodInfo.GetCurrentMethod(), "This is NOT Server 2012 or newer, skip...");
                    // No error
                    return null;
                }

                // A Hyper-V VM with incremental backup enabled is refused with Error 009; a failed
                // query becomes Error 105.
                if (host.HostType == HostType.HyperV && hyperVHostEnvironmentProvider.IsIncrementalBackupEnabled(host, virtualMachine))
                {
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoMessageCodes.AllowedManager_009), job.ID,
                                                                          GetErrorType());
                    errorMessage.Severity = ErrorMessageSeverity.Error;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoMessageCodes.AllowedManager_105 + "|^|" +
                                                                                                  MethodInfo.GetCurrentMethod().Name, ex), job.ID,
                                                                      GetErrorType());
                errorMessage.Severity = ErrorMessageSeverity.Error;
            }

            return errorMessage;
        }

        private ErrorMessage BackupCheckGuestHasNotMigratedHost()
        {
            ErrorMessage errorMessage = null;
            try
            {
                if (host.HostType == HostType.HyperV)
                {
                    // Uses the local Hyper-V provider whatever isController is, and looks for a VM
                    // on the host with the same system ID.
                    bool found = providerFactory.GetHyperVLocalHostEnvironmentProvider()
                                                .GetVirtualMachines(host)
                                                .Any(vmOnHost => vmOnHost.VirtualMachineSystemId.Equals(virtualMachine.VirtualMachineSystemId));

                    if (!found)
                    {
                        // Guest has migrated host. Might be running an old version.

                        Log(MethodInfo.GetCurrentMethod(), "Vm was not found on host. Possibly migrated");
                        errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                                              new Exception(LannotoMessageCodes.AllowedManager_026 + "|^|" +
                                                                                            host.HostName), job.ID,
                                                                              GetErrorType());

                        errorMessage.Severity = ErrorMessageSeverity.Error;
                        // Besides the Error, the VmHasMigratedFromHost flag is OR-ed into the
                        // extra detail type, so existing flags are kept and callers can recognise
                        // this case.
                        errorMessage.ErrorMessageExtraDetailType |= ErrorMessageExtraDetailType.VmHasMigratedFromHost;
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoMessageCodes.AllowedManager_108 + "|^|" +
                                                                                                  MethodInfo.GetCurrentMethod().Name, ex), job.ID,
                                                                      GetErrorType());
                errorMessage.Severity = ErrorMessageSeverity.Error;
            }

            return errorMessage;
        }

        private ErrorMessage BackupCheckVhdExcludeWithSnapshotStatus()
        {
            ErrorMessage errorMessage = null;

            // Runs only when the VM excludes at least one virtual disk; with no exclusions
            // snapshots are not a problem for this check.
            if (virtualMachine.BackupSettings.ExcludedVirtualDiskList == null ||
                virtualMachine.BackupSettings.ExcludedVirtualDiskList.Count == 0)
            {
                Log(MethodInfo.GetCurrentMethod(), "Exclude list is null or empty");
                return null;
            }

            try
            {
                switch (host.HostType)
                {
                    case HostType.HyperV:
                        BackupParameters opParameters = job.OperationParameters as BackupParameters;

                        if (opParameters == null)
                        {
                            throw new ArgumentNullException();
                        }

                        // On Windows Server 2016 and 2019 hosts any snapshot of the VM blocks a
                        // backup with excluded disks. On other Hyper-V versions the backup source
                        // files are scanned for differencing disks instead.
                        if (osType == HostOperatingSystemType.WindowsServer2016 ||
                            osType == HostOperatingSystemType.WindowsServer2019)
                        {
                            if (hyperVHostEnvironmentProvider.GetVirtualMachineSnapshots(host, virtualMachine).Count > 0)
                            {
                                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                                    new Exception(LannotoMessageCodes.AllowedManager_011), job.ID,
                                                                    GetErrorType());

                                errorMessage.Severity = ErrorMessageSeverity.Error;
                            }
                        }
                        else
                        {
                            // Files added only by VSS are skipped. A .avhd or .avhdx file, matched
                            // without regard to case, indicates a snapshot child disk and gives
                            // Error 011.
                            foreach (var file in opParameters.BackupSourceFiles.Where(b => !b.AddedExclusivelyByVss))
                            {
                                //this condition to extract out the child vhdxs
                                if (file.SourcePath.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase) ||
                                    file.SourcePath.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase))
                                {
                                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                                                      new Exception(LannotoMessageCodes.AllowedManager_011), job.ID,
                                                                                      GetErrorType());

                                    errorMessage.Severity = ErrorMessageSeverity.Error;
                                    return errorMessage;
                                }
                            }
                        }
                        break;

                    case HostType.VmWare:

                        // The parameter type is only validated here. A mismatch throws and is
                        // reported through the catch as Error 106.
                        if (!(job.OperationParameters is BackupParameters))
                        {
                            throw new ArgumentNullException();
                        }

                        // On VMware any existing snapshot of the VM blocks a backup with excluded
                        // disks (Error 015).
                        if (providerFactory.VSphereEnvironmentProvider.SnapshotExists(host, virtualMachine))
                        {
                            errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                                                  new Exception(LannotoMessageCodes.AllowedManager_015), job.ID,
                                                                                  GetErrorType());

                            errorMessage.Severity = ErrorMessageSeverity.Error;
                            return errorMessage;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoMessageCodes.AllowedManager_106 + "|^|" +
                                                                                                  MethodInfo.GetCurrentMethod().Name, ex), job.ID,
                                                                      GetErrorType());
                errorMessage.Severity = ErrorMessageSeverity.Error;
            }

            return errorMessage;
        }

        /// <summary>
        /// Hyper-V only. Removes every passthrough disk from the job's backup source files in place
        /// and never produces a message. Failures, such as parameters of the wrong type, are only
        /// logged.
        /// </summary>
        private ErrorMessage BackupCheckPassthroughDiskStatus()
        {
            ErrorMessage errorMessage = null;

            try
            {
                if (host.HostType == HostType.HyperV)
                {
                    BackupParameters opParameters = job.OperationParameters as BackupParameters;

                    if (opParameters == null)
                    {
                        throw new ArgumentNullException();
                    }

                    // Matches are collected first and removed afterwards, because removing from
                    // the list while enumerating it with foreach would throw.
                    List<BackupSourceFile> backupFilesToRemove = new List<BackupSourceFile>();

                    foreach (var file in opParameters.BackupSourceFiles)
                    {
                        if (SourceFileTypes.IsPassthroughDisk(file.SourcePath))
                        {
                            backupFilesToRemove.Add(file);
                        }
                    }

                    foreach (var file in backupFilesToRemove)
                    {
                        opParameters.BackupSourceFiles.Remove(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod(), "Cannot perform allowed operation manager check", ex);
            }

            return errorMessage;
        }

        /// <summary>
        /// Hyper-V only, and only when ISO files are part of the backup. Each ISO source file that
        /// FileOp.Exists reports as missing produces a Warning 014 naming its path. The variable is
        /// overwritten on each match, so only the last missing file is reported.
        /// </summary>
        private ErrorMessage BackupCheckMissingIsoFiles()
        {
            ErrorMessage errorMessage = null;

            try
            {
                if (host.HostType == HostType.HyperV)
                {
                    if (!virtualMachine.BackupSettings.BackupIsos)
                        return null;

                    BackupParameters opParameters = job.OperationParameters as BackupParameters;

                    if (opParameters == null)
                    {
                        throw new ArgumentNullException();
                    }

                    foreach (var file in opParameters.BackupSourceFiles)
                    {
                        if (SourceFileTypes.IsIsoFile(file.SourcePath) && !Base.IO.FileOp.Exists(file.SourcePath))
                        {
                            errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                new Exception(LannotoMessageCodes.AllowedManager_014 + "|^|" + file.SourcePath), job.ID,
                                GetErrorType());
                            errorMessage.Severity = ErrorMessageSeverity.Warning;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod(), "Cannot perform allowed operation manager check", ex);
            }

            return errorMessage;
        }

        private ErrorMessage BackupCheckMinimumVirtualDisks()
        {
            return null;
        }

        private ErrorMessage BackupCheckMixedCsvNonCsvFilesStatus()
        {
            return null;
        }

        /// <summary>
        /// Only VMs with replication enabled are checked. The host's recorded
        /// HostOperatingSystemType, not the detected osType, must be at least WindowsServer2012 for
        /// Hyper-V or VmwareESXiCitadel1 for VMware in enum order. Proxmox and any other type are
        /// refused. Each refusal is thrown and turned into Error 110, with host type and OS as
        /// arguments.
        /// </summary>
        private ErrorMessage BackupCheckReplicationHost()
        {
            ErrorMessage errorMessage = null;
            try
            {
                if (virtualMachine.BackupSettings.PerformReplication)
                {
                    switch (host.HostType)
                    {
                        case HostType.HyperV:
                            if (host.HostOperatingSystemType < HostOperatingSystemType.WindowsServer2012)
                            {
                                throw new NotSupportedException(
                                    $"Host {host.HostType} with OS {host.HostOperatingSystemType} is not supported");
                            }
                            break;

                        case HostType.VmWare:
                            if (host.HostOperatingSystemType < HostOperatingSystemType.VmwareESXiCitadel1)
                            {
                                throw new NotSupportedException(
                                    $"Host {host.HostType} with OS {host.HostOperatingSystemType} is not supported");
                            }
                            break;
                        case HostType.Proxmox:
                        default:
                            throw new NotSupportedException(
                                $"Host {host.HostType} with OS {host.HostOperatingSystemType} is not supported");
                    }
                }

                // else It is FALSE anyway, just return nothing
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod(), "Cannot perform replication", ex);
                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception(LannotoMessageCodes.AllowedManager_110 + "|^|" + host.HostType + "|^|" +
                                    host.HostOperatingSystemType), job.ID, GetErrorType());
                errorMessage.Severity = ErrorMessageSeverity.Error;
            }

            return errorMessage;
        }

        private ErrorMessage OffsiteCheckEcHash()
        {
            return null;
        }

        private ErrorMessage OffsiteCheckServerAvailable()
        {
            return null;
        }

        private ErrorMessage OffsiteCheckStartFromScratchStatus()
        {
            return null;
        }

        /// <summary>
        /// Hyper-V restores only. A network path as the main or VHD restore path gives Error 310.
        /// Otherwise the provider is asked whether the drive letter of the main restore path is a
        /// mapped drive, which gives Error 010. Any failure is only logged, so the check then
        /// returns null.
        /// </summary>
        private ErrorMessage RestoreCheckMappedDrive()
        {
            ErrorMessage errorMessage = null;
            try
            {
                if (host.HostType == HostType.HyperV)
                {
                    RestoreParameters opParameters = job.OperationParameters as RestoreParameters;

                    if (opParameters != null)
                    {
                        if (BasicPathOps.IsNetworkLocation(opParameters.MainRestorePath) ||
                            BasicPathOps.IsNetworkLocation(opParameters.VhdRestorePath))
                        {
                            errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoMessageCodes.AllowedManager_310), job.ID,
                                                                GetErrorType());
                            errorMessage.Severity = ErrorMessageSeverity.Error;
                            return errorMessage;
                        }
                    }
                    if (opParameters != null)
                    {
                        if (hyperVHostEnvironmentProvider.CheckForMappedDriveRestoreLocation(host, BasicPathOps.GetDriveLetter(opParameters.MainRestorePath).ToString(CultureInfo.InvariantCulture)))
                        {
                            errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoMessageCodes.AllowedManager_010), job.ID,
                                                                                  GetErrorType());
                            errorMessage.Severity = ErrorMessageSeverity.Error;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod(), "Cannot perform allowed operation manager check", ex);
            }

            return errorMessage;
        }

        /// <summary>
        /// Uses the trace overload that takes an exception only when one is given.
        /// </summary>
        private void Log(MethodBase methodBase, string message, Exception ex = null)
        {
            if (ex == null)
            {
                logProvider.Trace(this, methodBase, message);
            }
            else
            {
                logProvider.Trace(this, methodBase, message, ex);
            }
        }

        /// <summary>
        /// Maps the job's operation type to the category stored on every message this class builds.
        /// Backup, Migrate and CdpBackup map to BackupError; the restore types map to RestoreError;
        /// OffsiteBackup and VmFileRestore map to OffsiteCopyError. Any other type, such as
        /// InstantBoot, gets Default.
        /// </summary>
        private ErrorMessageOperationType GetErrorType()
        {
            switch (job.JobType.OperationType)
            {
                case JobOperationType.Backup:
                case JobOperationType.Migrate:
                    return ErrorMessageOperationType.BackupError;

                case JobOperationType.OffsiteBackup:
                    return ErrorMessageOperationType.OffsiteCopyError;

                case JobOperationType.RestoreFull:
                    return ErrorMessageOperationType.RestoreError;

                case JobOperationType.Restore:
                    return ErrorMessageOperationType.RestoreError;

                case JobOperationType.CdpBackup:
                    return ErrorMessageOperationType.BackupError;

                case JobOperationType.VmFileRestore:
                    return ErrorMessageOperationType.OffsiteCopyError;

                case JobOperationType.RestoreByExpress:
                    return ErrorMessageOperationType.RestoreError;

                default:
                    return ErrorMessageOperationType.Default;
            }
        }

        /// <summary>
        /// VMware only; other host types throw NotSupportedException. The VM's hardware version
        /// must not need a newer host than the target's major.minor version. Example: hardware
        /// version 10 on host version "5.1.0" gives 5.1, which is below 5.5, so the result is
        /// false. Hardware versions outside the table, such as 13, are always treated as
        /// compatible.
        /// </summary>
        private static bool IsVirtualMachineCompatibleWithHost(HostType hostType, string hostVersion, string vmVersion)
        {
            if (hostType == HostType.VmWare)
            {
                short hardwareVersion = Convert.ToInt16(vmVersion.Split('-')[1]);


                string[] hostVersionParts = hostVersion.Split('.');
                // Keeps at most the first two version parts and parses them with the invariant
                // culture. For example "6.7.0" becomes 6.7 and "5" becomes 5.
                double hostMajorVersion = Convert.ToDouble(hostVersionParts[0] + (hostVersionParts.Length > 1 ? "." + hostVersionParts[1] : string.Empty), CultureInfo.InvariantCulture);


                if ((hardwareVersion == 4 && hostMajorVersion < 3) ||
                    (hardwareVersion == 7 && hostMajorVersion < 4) ||
                    (hardwareVersion == 8 && hostMajorVersion < 5) ||
                    (hardwareVersion == 9 && hostMajorVersion < 5.1) ||
                    (hardwareVersion == 10 && hostMajorVersion < 5.5) ||
                    (hardwareVersion == 11 && hostMajorVersion < 6))
                    return false;
                return true;
            }

            throw new NotSupportedException();
        }

        #endregion privates

        #region Public Method

        /// <summary>
        /// This overload, which takes a folder path instead of a store query operation, throws
        /// NotSupportedException on every call.
        /// </summary>
        public void AllowOperation(bool isController, Job pJob, HostBase host, VirtualMachineBase virtualMachine,
                                                                                BackupLocation primaryBackupLocation,
                                                                                BackupLocation secondaryBackupLocation,
                                                                                string vmFolderPath,
                                                                                out List<ErrorMessage> errorMessageList, out DateTime lassSuccessForTimeZone)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Static lookup used by IsOsSupported when the cached answer is unavailable. It reports
        /// whether the OS type is in the supported list for the host type, and throws
        /// InvalidOperationException for any other host type.
        /// </summary>
        public static bool SupportedHostVersions(HostType hostType, HostOperatingSystemType hostOsType)
        {
            Tracer.Info($"HostType:   {hostType}, HostOsType: {hostOsType}", typeof(AllowedOperationProvider), nameof(SupportedHostVersions));
            switch (hostType)
            {
                case HostType.HyperV:
                    return SupportedHypervHosts.Contains(hostOsType);
                case HostType.VmWare:
                    return SupportedVmwareHosts.Contains(hostOsType);
                case HostType.Proxmox:
                    return SupportedProxmoxHosts.Contains(hostOsType);
                default:
                    Tracer.Info("Invalid host type during Os check: " + hostType, typeof(AllowedOperationProvider), nameof(SupportedHostVersions));
                    throw new InvalidOperationException("Invalid host type: " + hostType);
            }
        }

        #endregion

        #region Variables
        /// <summary>
        /// Membership lists consulted by SupportedHostVersions. The Proxmox list holds only Linux,
        /// so any Proxmox host detected as Linux passes.
        /// </summary>
        private static readonly HostOperatingSystemType[] SupportedHypervHosts =
        {
            HostOperatingSystemType.WindowsServer2012,
            HostOperatingSystemType.WindowsServer2012R2,
            HostOperatingSystemType.WindowsServer2016,
            HostOperatingSystemType.WindowsServer2019,
            HostOperatingSystemType.WindowsHyperVHost,
            HostOperatingSystemType.WindowsHyperVHost10,
            HostOperatingSystemType.WindowsClient
        };

        private static readonly HostOperatingSystemType[] SupportedVmwareHosts =
        {
            HostOperatingSystemType.VmwareESXiCitadel1,
            HostOperatingSystemType.VmwareESXiCitadel1u1,
            HostOperatingSystemType.VmwareESXiCitadel1u2,
            HostOperatingSystemType.VmwareESXiCitadel1u3,
            HostOperatingSystemType.VmwareVcenterCitadel1GenericeVC,
            HostOperatingSystemType.VmwareVcenterCitadel1u1,
            HostOperatingSystemType.VmwareVcenterCitadel1u2,
            HostOperatingSystemType.VmwareVcenterCitadel1u3,
            HostOperatingSystemType.VmwareESXiClearwater,
            HostOperatingSystemType.VmwareVcenterClearwater
        };

        private static readonly HostOperatingSystemType[] SupportedProxmoxHosts =
        {
            HostOperatingSystemType.Linux,
        };

        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Created in AllowOperation for the job host's type and kept across calls. A check that
        /// reaches a provider for another host type uses whatever an earlier call left there.
        /// </summary>
        private IHostEnvironmentProvider hyperVHostEnvironmentProvider;
        private IHostEnvironmentProvider vmwareHostEnvironmentProvider;
        private IVSphereEnvironmentProvider vSphereEnvironmentProvider;

        /// <summary>
        /// Per-call job context assigned at the start of AllowOperation and read by every check.
        /// </summary>
        private HostBase host;
        private VirtualMachineBase virtualMachine;
        private Job job;

        private BackupLocation primaryBackupLocation;
        private BackupLocation secondaryBackupLocation;

        private IStoreQueryOperation storeQueryOperation;
        private VirtualMachineIdentifier VirtualMachineIdentifier;

        /// <summary>
        /// Loaded lazily by EnsureBackupdataDownloaded. Null means not loaded yet or no backup data
        /// exists.
        /// </summary>
        private IBackupHistoryManager backupHistoryManager;

        /// <summary>
        /// Refers to the folder provider owned by AllowOperation's using block, and is disposed
        /// when that block ends.
        /// </summary>
        private IDisposableTemporaryFolderProvider temporaryFolderProvider;
        /// <summary>
        /// Written by the timezone check and copied to AllowOperation's out parameter only when all
        /// checks pass.
        /// </summary>
        private DateTime lastSuccessForTimezone;
        private readonly List<Func<ErrorMessage>> actionsRequired;
        /// <summary>
        /// Set by host OS detection in AllowOperation and read by IsOsSupported and the
        /// excluded-disk snapshot check.
        /// </summary>
        private HostOperatingSystemType osType;
        private bool isController;
        /// <summary>
        /// Set once a missing store file is seen, so later checks in the same call do not try to
        /// load backup data again.
        /// </summary>
        private bool triedDownloadBackupdata;

        #endregion Variables
    }
}
