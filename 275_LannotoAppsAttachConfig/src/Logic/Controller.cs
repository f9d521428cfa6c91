using Lannoto.Apps.AttachConfig.Contracts;
using Lannoto.Base.Collections;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Providers.OffsiteServer.CmcLink.Helpers;
using Lannoto.Providers.Config.Backup.TaskParams;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Base.Utilities.Networking;

namespace Lannoto.Apps.AttachConfig.Logic
{
    /// <summary>
    /// Runs the import wizard as a state machine on one worker thread. Every stage change is queued
    /// through SetStage and executed by Run, so stage processing never runs concurrently. Each
    /// Process* method ends by queuing the next stage unless it waits for the user.
    /// </summary>
    public class Controller : IController
    {
        // Not reentrant, between calls to Start() and Abort()
        private readonly BlockingQueueV2<Action> pendingActions = new BlockingQueueV2<Action>(10);

        // Shallow cache storing backup locations that are already prepared for creating sessions on the next session creation
        private readonly HashSet<string> preparedBackupLocations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private Thread thread;

        //an instance of Operation Environment, unique per AttachConfig application
        private IOperationEnvironment operationEnvironment;

        //an instance of the Model, unique per AttachConfig application
        private Contracts.Model model;

        //an instance of an implementation of IView
        private IView view;

        //keeps track of the currently active Stage, only ever modified in the Worker thread
        private Stage currentStage;

        /// <summary>
        /// Allowed transitions keyed by the current stage. OnSetStage throws for any target not
        /// listed here, except Error, Aborted, and Welcome while an error is pending. A stage
        /// missing as a key has no valid successors.
        /// </summary>
        private readonly Dictionary<Stage, IList<Stage>> validNextStages = new Dictionary<Stage, IList<Stage>>
        {
            //transitions Initial -> InitialValidation
            { Stage.Initial, new[] { Stage.InitialValidation } },
            //transitions InitialValidation -> StopServices
            { Stage.InitialValidation, new[] { Stage.StopServices } },
            //transitions StopServices -> Welcome
            { Stage.StopServices, new[] { Stage.Welcome } },
            //transitions Welcome -> PopulateAttachConfigParams
            { Stage.Welcome, new[] { Stage.PopulateAttachConfigParams } },
            //transitions PopulateAttachConfigParams -> PopulateInstallations
            { Stage.PopulateAttachConfigParams, new[] { Stage.PopulateInstallations } },
            //transitions PopulateInstallations -> SelectInstallation, PopulateAOSConfigBackupVersion, PopulateRENTEVANConfigBackupVersion
            { Stage.PopulateInstallations, new[] { Stage.SelectInstallation, Stage.PopulateAOSConfigBackupVersion, Stage.PopulateRENTEVANConfigBackupVersion } },
            //transitions SelectInstallation -> PopulateRENTEVANConfigBackupVersion
            { Stage.SelectInstallation, new[] { Stage.PopulateRENTEVANConfigBackupVersion} },
            //transitions PopulateRENTEVANConfigBackupVersion -> PopulateAOSConfigBackupVersion
            { Stage.PopulateRENTEVANConfigBackupVersion, new[] { Stage.PopulateAOSConfigBackupVersion } },
            //transitions PopulateAOSConfigBackupVersion -> CheckIfConfigBackupsExist
            { Stage.PopulateAOSConfigBackupVersion, new[] { Stage.CheckIfConfigBackupsExist } },
            //transitions CheckIfConfigBackupsExist -> GetCurrentLocalhost
            { Stage.CheckIfConfigBackupsExist, new[] { Stage.GetCurrentLocalhost } },
            //transition GetCurrentLocalhost -> RestoreRENTEVANConfig, RestoreAOSConfig
            { Stage.GetCurrentLocalhost, new[] { Stage.RestoreRENTEVANConfig, Stage.RestoreAOSConfig} },
            //transitions RestoreRENTEVANConfig -> RestoreAOSConfig
            { Stage.RestoreRENTEVANConfig, new[] { Stage.RestoreAOSConfig } },
            //transitions RestoreAOSConfig -> CheckFixHostsRequired
            { Stage.RestoreAOSConfig, new[] { Stage.CheckFixHostsRequired } },
            //transitions CheckFixHostsRequired -> RequestSourceLocalhostIp, FixHosts
            { Stage.CheckFixHostsRequired, new[] { Stage.RequestSourceLocalhostIp, Stage.FixHosts } },
            //transitions RequestSourceLocalhostIp -> FixHosts
            { Stage.RequestSourceLocalhostIp, new[] { Stage.FixHosts } },
            //transitions FixHosts -> FixNewLocalhost
            { Stage.FixHosts, new[] { Stage.FixNewLocalhost } },
            //transitions FixNewLocalHost -> FixAosCmcUserAccountPassword, FixMasterEncryptionKey
            { Stage.FixNewLocalhost, new[] { Stage.FixAosCmcUserAccountPassword, Stage.FixMasterEncryptionKey } },
            //transitions FixAosCmcUserAccountPassword -> FixAttachConfigRestorePassword
            { Stage.FixAosCmcUserAccountPassword, new[] { Stage.FixAttachConfigRestorePassword } },
            //transitions FixAttachConfigRestorePassword -> FixMasterEncryptionKey
            { Stage.FixAttachConfigRestorePassword, new[] { Stage.FixMasterEncryptionKey } },
            //transitions FixMasterEncryptionKey -> ConfigRestoreDbFlagSetup
            { Stage.FixMasterEncryptionKey, new[] { Stage.ConfigRestoreDbFlagSetup } },
            //transitions ConfigRestoreDbFlagSetup -> DiscoverBackupLocations
            { Stage.ConfigRestoreDbFlagSetup, new[] { Stage.DiscoverBackupLocations } },
            //transitions DiscoverBackupLocations -> FixBackupLocationHostLinks
            { Stage.DiscoverBackupLocations, new[] { Stage.FixBackupLocationHostLinks } },
            //transitions FixBackupLocationHostLinks -> FixBackupLocationHostLinks, RequestNetworkBackupLocationCredentials, DiscoverNotificationSettings
            { Stage.FixBackupLocationHostLinks, new[] { Stage.FixBackupLocationHostLinks, Stage.RequestNetworkBackupLocationCredentials, Stage.DiscoverNotificationSettings } },
            //transitions RequestNetworkBackupLocationCredentials -> FixBackupLocationHostLinks
            { Stage.RequestNetworkBackupLocationCredentials, new[] {Stage.FixBackupLocationHostLinks } },
            //transitions DiscoverNotificationSettings -> FixNotificationSettings
            { Stage.DiscoverNotificationSettings, new[] {Stage.FixNotificationSettings } },
            //transitions FixNotificationSettings -> Final
            { Stage.FixNotificationSettings, new[] {Stage.Final } },
            //transitions Error -> PopulateAttachConfigParams, Welcome
            { Stage.Error, new[] { Stage.PopulateAttachConfigParams, Stage.Welcome } },
            //transitions Aborted -> PopulateAttachConfigParams, Welcome
            { Stage.Aborted, new[] { Stage.PopulateAttachConfigParams, Stage.Welcome } }
        };

        /// <summary>
        /// Also raised as the ValidationException text when the profile folders are absent, and
        /// exposed through ProfileMissingMessage so the view can match on it.
        /// </summary>
        private const string profileMissingMessage = "Vellarel profile folders do not exist. Please start the VMBackup services to create the required profile folders.";

        //an instance of the Exception to be used only when entering Error stage
        private Exception error;

        //gets the logger for this instance
        public ILogProvider Logger => operationEnvironment.Logger;

        public void AttachOperationEnvironment(IOperationEnvironment operationEnvironment) => this.operationEnvironment = operationEnvironment;

        public void AttachModel(Contracts.Model model) => this.model = model;

        public void AttachView(IView view) => this.view = view;


        public IOperationEnvironment OperationEnvironment => operationEnvironment;

        public Contracts.Model Model => model;

        //gets the AVBackupV2 provider factory
        private IProviderFactory RENTEVANProviderFactory => operationEnvironment.RENTEVANProviderFactory;
        //gets the AVBackupV2 config restore provider
        private IConfigRestoreProvider RENTEVANConfigRestoreProvider => operationEnvironment.RENTEVANConfigRestoreProviderFactory.ConfigRestoreProvider;
        //gets the offsite server config restore provider
        private IConfigRestoreProvider AOSConfigRestoreProvider => operationEnvironment.AOSConfigRestoreProviderFactory.ConfigRestoreProvider;

        //gets the attach config operation settings
        private IOperationSettings Settings => operationEnvironment.Settings;

        /// <summary>
        /// Requires Logger, model and view to be attached, and may be called only once per
        /// instance. InitialValidation is queued before the thread starts so that it is the first
        /// action Run dequeues.
        /// </summary>
        public void Start()
        {
            if (thread != null)
            {
                throw new InvalidOperationException("Thread already started");
            }
            if (Logger == null)
            {
                throw new InvalidOperationException("Logger not attached");
            }
            if (model == null)
            {
                throw new InvalidOperationException("Model not attached");
            }
            if (view == null)
            {
                throw new InvalidOperationException("View not attached");
            }
            SetStage(Stage.InitialValidation);

            // The main thread will sleep waiting to receive a stage switching request via SetStage().
            thread = new Thread(Run);
            thread.Start();
        }

        /// <summary>
        /// Drops queued stage requests so a restart does not replay stale transitions. A new worker
        /// is created only if the previous one has exited, which Run does after reaching a finished
        /// stage or after an exception.
        /// </summary>
        public void RestartThread()
        {
            // let's clear the pending actions since we plan on restarting the process.
            pendingActions.DequeueAll();
            if (!thread.IsAlive)
            {
                thread = new Thread(Run);
                thread.Start();
            }
        }

        /// <summary>
        /// Queued like any other stage change, so it takes effect only after the action currently
        /// running on the worker completes.
        /// </summary>
        public void Abort() => SetStage(Stage.Aborted);

        //gets a value indicating whether the controller has entered a "finished" state, i.e. Aborted, Error or Final.
        public bool IsReady => currentStage == Stage.Aborted || currentStage == Stage.Error || currentStage == Stage.Final;

        //gets or sets the Exception that triggered Error mode.
        //Can only be set once; the controller won't be entering Error mode if this has already been set by an earlier error.
        public Exception Error
        {
            get => error;
            // The first assigned exception wins. Later assignments are ignored and do not queue
            // Error again. The lock covers only the field check, and SetStage is called outside
            // it.
            set
            {
                bool enterErrorStage = false;
                lock (this)
                {
                    if (error == null)
                    {
                        error = value;
                        enterErrorStage = currentStage != Stage.Error;
                    }
                }
                if (enterErrorStage)
                {
                    SetStage(Stage.Error);
                }
            }
        }

        public string ProfileMissingMessage => profileMissingMessage;

        /// <summary>
        /// Every stage change is deferred to the worker thread. The enqueue deadline is 3 * 60 *
        /// 1000 = 180000 ms, and the queue holds at most 10 pending actions.
        /// </summary>
        public void SetStage(Stage stage)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Queuing set stage " + stage);
            pendingActions.Enqueue(() => OnSetStage(stage), (Deadline)(3 * 60 * 1000));
        }

        public Stage GetCurrentStage() => currentStage;

        /// <summary>
        /// A null providerFactory falls back to the RENTEVAN factory. Prepared locations are recorded
        /// by their ToString() value, compared case-insensitively.
        /// ProcessFixBackupLocationHostLinks uses that record to decide whether credentials still
        /// need to be requested.
        /// </summary>
        public void PrepareBackupLocation(BackupLocation location, IProviderFactory providerFactory)
        {
            if (location == null)
            {
                throw new InvalidDataException("Backup location could not be null.");
            }
            // Local backup locations uses the RENTEVAN Provider Factory
            if (providerFactory == null)
            {
                providerFactory = operationEnvironment.RENTEVANProviderFactory;
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Preparing backup location: " + location);

            try
            {
                // This only logs. PrepareBackupLocation below still runs for locations that are
                // already recorded.
                if (preparedBackupLocations.Contains(location.ToString()))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Already prepared");
                }
                providerFactory.BackupLocationPoolManager.PrepareBackupLocation(location);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Successful");
                preparedBackupLocations.Add(location.ToString());
            }
            catch (Exception exception) when (exception.InnerException != null && exception.InnerException.Message.StartsWith("[Windows Error 1219]"))
            {
                // If the drive is already attached, then Windows will throw [Windows Error 1219] (error due to multiple connections
                // to the same share, with different credentials, which the provider interprets as the user does not have access).
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "It might be that we already have access. Therefore we are ignoring [Windows Error 1219] and try to continue.", exception);
            }
        }

        //worker thread
        private void Run()
        {
            // Loops until IsReady. A ValidationException drops the wizard back to Welcome with the
            // error kept. Any other exception is recorded and Error is entered directly, without
            // going through the queue.
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Controller thread started");
            Action action = default;
            try
            {
                do
                {
                    // Dequeue returns false only when the queue is broken off. That is treated as
                    // a fatal error so the thread does not spin or exit silently.
                    if (!pendingActions.Dequeue(ref action))
                    {
                        //a break was called.
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "pendingActions queue closed unexpectedly");
                        throw new ApplicationException("An unexpected error has occurred, check the log file for details.");
                    }
                    // Stages that wait for user input queue nothing. Dequeue then blocks here
                    // until the view calls SetStage.
                    action();
                } while (!IsReady);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Controller thread stopped in stage {currentStage}");
            }
            catch (ValidationException validationException)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Validation failed", validationException);
                lock (this)
                {
                    if (error == null)
                    {
                        error = validationException;
                    }
                }
                // Called directly rather than via SetStage because the loop has already ended.
                // Welcome passes the transition check here since error is now set.
                OnSetStage(Stage.Welcome);
            }
            catch (Exception exception)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Controller thread error", exception);
                lock (this)
                {
                    if (error == null)
                    {
                        error = exception;
                    }
                }
                // unless this was thrown while processing stage Error, we should be able to enter that stage
                // while processing anything below this point, set stage should never go through Worker thread or it will lockup!
                if (currentStage != Stage.Error)
                {
                    try
                    {
                        // Runs the Error stage directly on this thread. Queuing it would leave
                        // nothing to dequeue once Run returns.
                        OnSetStage(Stage.Error);
                    }
                    catch (Exception e)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to enter/process error stage", exception);
                    }
                }
            }
        }

        //transitions to a new stage, enters and runs it.
        private void OnSetStage(Stage stage)
        {
            //don't need to check the validNextStages for these transitions
            //to fix the issue with the error not being displayed in an invalid stage error
            bool isValidTransition = stage == Stage.Error || stage == Stage.Aborted || (stage == Stage.Welcome && error != null);
            try
            {
                if (!isValidTransition)
                {
                    error = null;
                    isValidTransition = validNextStages[currentStage].Contains(stage);
                }
            }
            catch (KeyNotFoundException)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"No transitions defined for {currentStage}");
                isValidTransition = false;
            }
            if (!isValidTransition)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Stage transition not allowed: {currentStage} -> {stage}");
                throw new ApplicationException("An unexpected error has occurred, check the log file for details.");
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Stage transition: {currentStage} -> {stage}");
            // The stage is recorded before the view is notified and the stage is processed. A
            // failure inside processing therefore leaves currentStage on the failing stage.
            currentStage = stage;
            view.OnEnterStage(stage);
            ProcessStage(stage);
        }

        //switch the controller to process the current stage
        private void ProcessStage(Stage stage)
        {
            Action process;
            switch (stage)
            {
                case Stage.InitialValidation: process = ProcessInitialValidationChecks; break;
                case Stage.StopServices: process = ProcessStopServices; break;
                case Stage.PopulateAOSConfigBackupVersion: process = ProcessPopulateAOSConfigBackupVersion; break;
                case Stage.PopulateInstallations: process = ProcessPopulateInstallations; break;
                case Stage.PopulateRENTEVANConfigBackupVersion: process = ProcessPopulateRENTEVANConfigBackupVersion; break;
                case Stage.CheckIfConfigBackupsExist: process = ProcessConfigBackupsCheck; break;
                case Stage.GetCurrentLocalhost: process = ProcessCurrentLocalHost; break;
                case Stage.RestoreRENTEVANConfig: process = ProcessRestoreRENTEVANConfig; break;
                case Stage.RestoreAOSConfig: process = ProcessRestoreAOSConfig; break;
                case Stage.CheckFixHostsRequired: process = ProcessCheckFixHostsRequired; break;
                case Stage.FixHosts: process = ProcessFixHosts; break;
                case Stage.FixAosCmcUserAccountPassword: process = ProcessFixAosCmcUserAccountPassword; break;
                case Stage.FixAttachConfigRestorePassword: process = ProcessFixAttachConfigRestorePassword; break;
                case Stage.FixNewLocalhost: process = ProcessFixNewLocalhost; break;
                case Stage.FixMasterEncryptionKey: process = ProcessFixMasterEncryptionKey; break;
                case Stage.ConfigRestoreDbFlagSetup: process = ProcessConfigRestoreDbFlagSetup; break;
                case Stage.DiscoverBackupLocations: process = ProcessDiscoverBackupLocations; break;
                case Stage.FixBackupLocationHostLinks: process = ProcessFixBackupLocationHostLinks; break;
                case Stage.SelectInstallation: process = ProcessSelectInstallation; break;
                case Stage.FixNotificationSettings: process = ProcessFixNotificationSettings; break;
                case Stage.DiscoverNotificationSettings: process = ProcessDiscoverNotificationSettings; break;
                // Final has no processing method. Entering it only restarts the services, and then
                // Run exits because IsReady becomes true.
                case Stage.Final:
                    process = null;
                    // Start the backup and offsite services for both products if available.
                    if (Settings.SuppressStopAndStartServices)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping StartServices");
                    }
                    else
                    {
                        RENTEVANConfigRestoreProvider.StartServices();
                    }
                    break;
                default:
                    process = null;
                    break;
            }

            if (process != null)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Processing stage {stage}");
                process();
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Processed stage {stage}");
            }
        }

        /// <summary>
        /// The import requires three things: the profile folders exist, neither management console
        /// is open, and both products are unconfigured installations. A ValidationException sends
        /// the user back to Welcome with the message.
        /// </summary>
        private void ProcessInitialValidationChecks()
        {
            const string renteVanMgrName = "Vellarel VM Backup";
            const string aosMgrName = "Vellarel Offsite Server";
            // Check that the profile folders exist. They may not exist if an operational
            //  environment is yet unconfigured/never used.
            // The user is expected to start the VMBackup services to initiate creation of
            //  the folders.
            if (!operationEnvironment.IsLannotoFolderExists())
            {
                throw new ValidationException(ProfileMissingMessage);
            }
            // Check whether either management console is currently open.
            bool bIsUiOpenRENTEVAN = operationEnvironment.IsUiOpen(false);
            bool bIsUiOpenAOS = operationEnvironment.IsUiOpen(true);
            if (bIsUiOpenRENTEVAN || bIsUiOpenAOS)
            {
                StringBuilder sb = new StringBuilder();
                if (bIsUiOpenRENTEVAN && bIsUiOpenAOS)
                {
                    sb.Append($"{renteVanMgrName} and {aosMgrName} management console are ");
                }
                else if (bIsUiOpenRENTEVAN)
                {
                    sb.Append($"{renteVanMgrName} management console is ");
                }
                else
                {
                    sb.Append($"{aosMgrName} management console is ");
                }
                sb.Append("currently open. Please close before proceeding");
                throw new ValidationException(sb.ToString());
            }

            // let's check whether AATC is supposed to overwrite what we have.
            // Only new installations can be imported into - existing configuration DBs cannot be restored over
            bool isRentevanNewInstall = operationEnvironment.IsNewInstallation(false);
            bool isAosNewInstall = operationEnvironment.IsNewInstallation(true);
            // Both installations must be new, even if only one product's configuration is later
            // found in the backup.
            if (!isAosNewInstall || !isRentevanNewInstall)
            {
                StringBuilder sb = new StringBuilder();
                if (!isRentevanNewInstall && !isAosNewInstall)
                {
                    sb.Append($"{renteVanMgrName} and {aosMgrName} are ");
                }
                else if (!isRentevanNewInstall)
                {
                    sb.Append($"{renteVanMgrName} is ");
                }
                else
                {
                    sb.Append($"{aosMgrName} is ");
                }
                sb.Append("already configured. New configuration import can only be done to un-configured installations.");
                throw new ValidationException(sb.ToString());
            }

            SetStage(Stage.StopServices);
        }

        /// <summary>
        /// The services are stopped before any configuration is restored. They are restarted when
        /// Final is entered, and skipped both ways when SuppressStopAndStartServices is set.
        /// </summary>
        private void ProcessStopServices()
        {
            if (Settings.SuppressStopAndStartServices)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping StopServices");
            }
            else
            {
                // Stop the backup and offsite services for both products if available.
                StopLannotoServices();
            }

            SetStage(Stage.Welcome);
        }

        /// <summary>
        /// Stops the Vellarel VM Backup and offsite services.
        /// </summary>
        public void StopLannotoServices()
        {
            RENTEVANConfigRestoreProvider.StopServices();
        }

        /// <summary>
        /// Picks the newest RENTEVAN config backup for the selected installation. If none exists, the
        /// selected version stays at default(DateTime), which CheckIfConfigBackupsExist treats as
        /// missing.
        /// </summary>
        private void ProcessPopulateRENTEVANConfigBackupVersion()
        {
            if (Model.RentevanBackupLocation != null)
            {
                DateTime[] versions = RENTEVANConfigRestoreProvider
                    .GetAvailableConfigBackupVersions(Model.RentevanBackupLocation, model.SelectedInstallation, false)
                    .OrderByDescending(v => v)
                    .ToArray();

                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {versions.Length} RENTEVAN config backups:");
                foreach (DateTime version in versions)
                {
                    // Logging a timestamp otherwise there is no support for further troubleshooting
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), version.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
                }
                if (versions.Any())
                {
                    Model.SelectedRENTEVANConfigBackupVersion = versions[0];
                }
            }

            SetStage(Stage.PopulateAOSConfigBackupVersion);
        }

        /// <summary>
        /// Same as the RENTEVAN step but for the offsite server, passing true as the offsite flag.
        /// </summary>
        private void ProcessPopulateAOSConfigBackupVersion()
        {
            if (Model.AosBackupLocation != null)
            {
                DateTime[] versions = AOSConfigRestoreProvider
                    .GetAvailableConfigBackupVersions(Model.AosBackupLocation, model.SelectedInstallation, true)
                    .OrderByDescending(v => v)
                    .ToArray();

                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {versions.Length} AOS config backups:");
                foreach (DateTime version in versions)
                {
                    // Logging a timestamp otherwise there is no support for further troubleshooting
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), version.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
                }
                if (versions.Any())
                {
                    Model.SelectedAOSConfigBackupVersion = versions[0];
                }
            }

            SetStage(Stage.CheckIfConfigBackupsExist);
        }

        /// <summary>
        /// Skipped when no RENTEVAN version was selected. Otherwise the unzip folder is kept so the AOS
        /// restore knows the RENTEVAN restore already ran.
        /// </summary>
        private void ProcessRestoreRENTEVANConfig()
        {
            if (model.SelectedRENTEVANConfigBackupVersion != default(DateTime))
            {
                IConfigRestoreParams restoreParams = RENTEVANConfigRestoreProvider.RestoreConfiguration(Model.RentevanBackupLocation, Model.SelectedRENTEVANConfigBackupVersion, Model.SelectedInstallation, false, false, null);
                Model.RestoredConfigTempFolder = restoreParams.NewUnzipFolder;
            }
            SetStage(Stage.RestoreAOSConfig);
        }

        private void ProcessRestoreAOSConfig()
        {
            // A non-empty temp folder is the only marker that the RENTEVAN restore ran. It is passed
            // to the AOS restore and decides whose unzip folder is kept.
            bool rentevanConfigRestored = !string.IsNullOrEmpty(Model.RestoredConfigTempFolder);

            if (model.SelectedAOSConfigBackupVersion != default(DateTime))
            {
                IConfigRestoreParams aosRestoreParams = AOSConfigRestoreProvider.RestoreConfiguration(Model.AosBackupLocation, Model.SelectedAOSConfigBackupVersion, Model.SelectedInstallation, true, rentevanConfigRestored, model.AttachConfigRestorePassword);
                if (!rentevanConfigRestored)
                {
                    Model.RestoredConfigTempFolder = aosRestoreParams.NewUnzipFolder;
                }
            }
            SetStage(Stage.CheckFixHostsRequired);
        }

        /// <summary>
        /// Resolves the name of the local Hyper-V host by querying the AOS host environment
        /// provider with the LOCALHOST address.
        /// </summary>
        private string GetLocalHostName()
        {
            var hostEnvironmentProvider = operationEnvironment.AOSProviderFactory.GetHyperVLocalHostEnvironmentProvider();
            Host localHost = new Host
            {
                HostAddress = "LOCALHOST"
            };
            var hostName = hostEnvironmentProvider.GetHostName(localHost);
            return hostName;
        }

        /// <summary>
        /// Returns the first IPv4 address that DNS gives for the label. If the lookup fails or
        /// finds no IPv4 address, the label itself is returned. A null label returns null.
        /// </summary>
        private string DiscoverHostAddressFromHostLabel(string hostLabel)
        {
            if (hostLabel == null)
            {
                return null;
            }
            string firstIPv4Address = null;
            try
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "DNS lookup on " + hostLabel);
                foreach (IPAddress ip in Dns.GetHostAddresses(hostLabel))
                {
                    if (firstIPv4Address == null && ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found IP {ip} ({ip.AddressFamily}) [SELECTED]");
                        firstIPv4Address = ip.ToString();
                    }
                    else
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found IP {ip} ({ip.AddressFamily})");
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed DNS lookup", exception);
            }
            return firstIPv4Address ?? hostLabel;
        }

        private void ProcessCheckFixHostsRequired()
        {
            if (Model.RENTEVANPresent) operationEnvironment.RENTEVANProviderFactory.Config.CreateConfigSchema();
            if (Model.AOSPresent) operationEnvironment.AOSConfigProvider.CreateConfigSchema();

            Model.AllHosts = operationEnvironment.GetHosts().ToArray();
            Model.SourceHostsToRemap = operationEnvironment.GetHostsThatNeedHostAddressMapping(Model.AllHosts).ToArray();
            Model.AosHostsToRemap = operationEnvironment.GetAosHostsThatRequireMapping().ToArray();
            if (Model.SourceHostsToRemap.Any())
            {
                // Uses the first non-blank label among the remapped hosts, which may be null when
                // every label is blank.
                Model.SourceHostLabel = Model.SourceHostsToRemap.Select(h => h.HostLabel).FirstOrDefault(label => !string.IsNullOrWhiteSpace(label));
                Model.SourceHostAddress = DiscoverHostAddressFromHostLabel(Model.SourceHostLabel);
                SetStage(Stage.RequestSourceLocalhostIp);
            }
            else if (Model.AosHostsToRemap.Any(h => (h.HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) || h.HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)) && h.HostType == HostType.HyperV))
            {
                Model.SourceHostLabel = GetLocalHostName();
                SetStage(Stage.FixHosts);
            }
            else
            {
                SetStage(Stage.FixHosts);
            }
        }

        /// <summary>
        /// Points every remapped source host at the address the user entered. Agent tokens are
        /// cleared because the agent address changes. ConnectedToHostBackupLocation ends up holding
        /// the ID of the last host in the list.
        /// </summary>
        private void MapLocalhostToHost()
        {
            using (var uow = RENTEVANProviderFactory.Config.GetConfigUow(false))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Mapping LOCALHOST to " + Model.DestHostAddress);
                foreach (var host in Model.SourceHostsToRemap)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "> Updating " + host.HostLabel);
                    var hostdei = host.ToHostDei();
                    hostdei.HostAddress = Model.DestHostAddress;
                    uow.Hosts.Update(hostdei);

                    // Store the hostID that the localhost is connected to
                    // to enable Backup Locations connected to this Host to
                    // remain Local (if on the same physical device)
                    model.ConnectedToHostBackupLocation = host.ID;

                    //we should reset backup agents with incorrect addresses
                    var backupAgent = uow.BackupAgents.GetByHost(hostdei.Id);
                    if (backupAgent != null)
                    {
                        backupAgent.Address = Model.DestHostAddress;
                        backupAgent.AuthenticationToken = null;
                        uow.BackupAgents.Update(backupAgent);
                    }
                }
                uow.SaveChanges();
            }
        }

        /// <summary>
        /// Hyper-V hosts whose label is a local IP but that are not yet flagged local are rewritten
        /// to LOCALHOST, together with their backup agents.
        /// </summary>
        private void MapHostToLocalhost()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Setting local IPs to LOCALHOST");
            using (var uow = RENTEVANProviderFactory.Config.GetConfigUow(false))
            {
                // default(HostType) is passed as the type filter. Only Hyper-V hosts are updated
                // in the loop.
                var hosts = uow.Hosts.GetHostDetailsOnly(default(HostType), false, false).ToArray();
                foreach (var host in hosts)
                {
                    if (!host.IsLocalHost() && NetworkingUtilities.IsLocalIpAddress(host.HostLabel) && host.HostType == HostType.HyperV)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "> Updating " + host.HostLabel);

                        var hostdei = host.ToHostDei();
                        hostdei.HostAddress = "LOCALHOST";
                        uow.Hosts.Update(hostdei);

                        //we should reset backup agents with incorrect addresses
                        var backupAgent = uow.BackupAgents.GetByHost(hostdei.Id);
                        if (backupAgent != null)
                        {
                            backupAgent.Address = "LOCALHOST";
                            backupAgent.AuthenticationToken = null;
                            uow.BackupAgents.Update(backupAgent);
                        }
                    }
                }
                uow.SaveChanges();
            }
        }

        // Flags a new localhost when the current local cluster or hosts are missing from the restored configuration.
        private void DetectAttachToVMHost()
        {
            using (var uow = RENTEVANProviderFactory.Config.GetConfigUow(true))
            {
                var configHosts = uow.Hosts.GetBase(false, true);

                var clusters = uow.Clusters.Get(ClusterType.HyperVCluster);

                if (model.LocalhostData.Cluster != null && !clusters.Any(c => c.ClusterName == model.LocalhostData.Cluster.ClusterName))
                {
                    model.NewLocalhostDetected = true;
                }

                foreach (HostBase host in model.LocalhostData.Hosts)
                {
                    if (!configHosts.Any(h => h.HostName == host.HostName))
                        model.NewLocalhostDetected = true;
                }
            }
        }

        /// <summary>
        /// Resets the new-localhost flag on every run. It is set again only by
        /// DetectAttachToVMHost, and only when localhost data was captured.
        /// </summary>
        private void ProcessFixHosts()
        {
            model.NewLocalhostDetected = false;

            if (Model.RENTEVANPresent)
            {
                if (Model.SourceHostsToRemap.Any())
                {
                    MapLocalhostToHost();
                }

                // Runs after MapLocalhostToHost so hosts that were just remapped are also checked
                // against local addresses.
                MapHostToLocalhost();

                if (model.LocalhostData != null)
                {
                    DetectAttachToVMHost();
                }
            }

            if (Model.AOSPresent)
            {
                //use AosHostsToRemap
                using (var uow = operationEnvironment.AosConfig.GetConfigUow(false))
                {
                    foreach (var host in uow.ReplicationHosts.Get())
                    {
                        // Hosts matched by address take the source label as both label and name.
                        // Others are rewritten to LOCALHOST only if their label is a local IP and
                        // their address is not already a loopback form.
                        if (Model.AosHostsToRemap.Any(h => h.HostAddress.Equals(host.HostAddress)))
                        {
                            host.HostLabel = model.SourceHostLabel;
                            host.HostName = model.SourceHostLabel;
                            var hostDei = host.ToReplicationHostDei();
                            uow.ReplicationHosts.Update(hostDei);
                        }
                        else
                        {
                            // Hosts with a local address are switched to LOCALHOST
                            if (!(host.HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) || host.HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)) &&
                                NetworkingUtilities.IsLocalIpAddress(host.HostLabel))
                            {
                                host.HostAddress = "LOCALHOST";
                                var hostDei = host.ToReplicationHostDei();
                                uow.ReplicationHosts.Update(hostDei);
                            }
                        }

                    }
                    uow.SaveChanges();
                }

            }
            SetStage(Stage.FixNewLocalhost);
        }


        /// <summary>
        /// Gives each CMC-managed offsite user account a freshly generated password, written
        /// through ChangePassword.
        /// </summary>
        private void ProcessFixAosCmcUserAccountPassword()
        {
            //re-encrypt the CMC user account system password so that it can be decrypted when restoring on the new machine
            if (Model.AOSPresent)
            {
                using (var uow = operationEnvironment.AosConfig.GetConfigUow(false))
                {
                    var userAccounts = uow.UserAccounts.Get(true, false, true);
                    foreach (UserAccount acc in userAccounts)
                    {
                        if (acc.ManagedByCmc == true)
                        {
                            Logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Generate new password for user ID {0} name {1}", acc.ID, acc.DisplayName));
                            //generate a new password
                            string pass = Utilities.GenerateUserPassword();
                            //update the user with a new password
                            UserAccountCredential original = (UserAccountCredential)acc.Credentials;
                            //NB: first param below must be the credential ID as ChangePassword will filter on it
                            var newCred = new UserAccountCredential(original.ID, original.Username.Trim(), pass);
                            // ChangePassword matches on the credential ID, so the original ID must
                            // be kept while the password is replaced.
                            uow.UserAccounts.ChangePassword(newCred);
                        }
                    }
                    uow.SaveChanges();
                }
            }
            SetStage(Stage.FixAttachConfigRestorePassword);
        }

        /// <summary>
        /// Only runs when a restore password was supplied. The record is updated if the fixed
        /// attach-config credential ID already exists and created otherwise, so reruns do not
        /// duplicate it.
        /// </summary>
        private void ProcessFixAttachConfigRestorePassword()
        {
            // Create the AttachConfig credential required to start the services on the new system
            if (Model.AOSPresent && !string.IsNullOrEmpty(Model.AttachConfigRestorePassword))
            {
                try
                {
                    using (var uow = operationEnvironment.AosConfig.GetConfigUow(false))
                    {
                        var credential = new UserAccountCredential(Constants.AttachConfigUserId, Constants.AttachConfigUser, Model.AttachConfigRestorePassword);

                        if (uow.Credentials.Exists(Constants.AttachConfigUserId))
                        {
                            uow.Credentials.Update(credential, "");
                        }
                        else
                        {
                            uow.Credentials.Create(credential, "");
                        }
                        
                        uow.SaveChanges();
                    }
                }
                catch (Exception e)
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to create attach config credentials.", e);
                    throw;
                }
            }
            SetStage(Stage.FixMasterEncryptionKey);
        }
        /// <summary>
        /// Replaces the encryption key with the one the user supplied. It fails if a key is given
        /// where the installation has none, or if a key exists and none is given. Both errors go to
        /// the Error stage.
        /// </summary>
        private void ProcessFixMasterEncryptionKey()
        {
            //Reset the Master Encryption key to match source backup
            if (Model.RENTEVANPresent)
            {
                try
                {
                    using (var uow = RENTEVANProviderFactory.Config.GetConfigUow(false))
                    {
                        // Get the Encryption Key if setup on new Installation
                        var meKey = uow.MasterEncryptionKeys.Get().ID;
                        //override the current Encryption Key to match source backup
                        var newKey = Model.MasterEncryptionKey;

                        if (meKey == null && !string.IsNullOrEmpty(newKey))
                        {
                            throw new InvalidDataException("A Backup Encryption Key is not required, as no key was set when the configuration files were backed up. Please clear it before proceeding with the Lannoto Config import operation.");
                        }

                        if (meKey != null && string.IsNullOrEmpty(newKey))
                        {
                            throw new InvalidDataException("Encryption Key Required. Please go to previous screen and provide encryption key");
                        }

                        uow.MasterEncryptionKeys.Upsert(newKey);

                        uow.SaveChanges();
                    }
                }
                catch (Exception e)
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to create attach config encryption key.", e);
                    throw;
                }
            }

            SetStage(Stage.ConfigRestoreDbFlagSetup);
        }

        /// <summary>
        /// Deletes localhost backup agents, clears the agent link on VMware hosts, and resets the
        /// auto-create flags so the services recreate them. A new localhost skips both password
        /// stages and goes straight to the encryption key.
        /// </summary>
        private void ProcessFixNewLocalhost()
        {
            if (Model.RENTEVANPresent)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "New locahost HyperV host detected.");

                // Clean up
                using (var uow = RENTEVANProviderFactory.Config.GetConfigUow(false))
                {
                    // The query is deferred, so Count() and the loop each run it again. Both run
                    // before SaveChanges.
                    var localhostAgents = uow.BackupAgents.Get().Where(ba => ba.IsLocalHost());
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Removing {localhostAgents.Count()} localhost backup agents.");
                    foreach (var ba in localhostAgents)
                    {
                        uow.BackupAgents.Delete(ba.Id);
                    }

                    // Need to remove backup agent links, as the backup agents have been removed
                    var vmwareHosts = uow.Hosts.GetHostDetailsOnly(HostType.VMware, false, false);
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Removing backup agent links of {vmwareHosts.Count()} VMware hosts.");
                    foreach (var h in vmwareHosts)
                    {
                        h.ManagedByBackupAgentId = null;
                        uow.Hosts.Update(h.ToHostDei());
                    }

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Resetting AlreadyAutoCreatedHost and AlreadyAutoCreatedBackupAgent.");
                    uow.Globals.Set(Globals.AlreadyAutoCreatedHost, false);
                    uow.Globals.Set(Globals.AlreadyAutoCreatedBackupAgent, false);
                    uow.SaveChanges();
                }
            }

            if (model.NewLocalhostDetected)
            {
                SetStage(Stage.FixMasterEncryptionKey);
            }
            else
            {
                SetStage(Stage.FixAosCmcUserAccountPassword);
            }
        }

        /// <summary>
        /// Only local and local-remote locations are queued. The list is consumed from the front by
        /// FixBackupLocationHostLinks.
        /// </summary>
        private void ProcessDiscoverBackupLocations()
        {
            Model.AllBackupLocations = this.OperationEnvironment.GetConfiguredBackupLocations();
            // Queue the backup locations that require fixing
            Model.BackupLocationsNeedingFix = Model.AllBackupLocations
                .Where(bl => bl.BackupLocation.LocationType == LocationType.LocalLocation || bl.BackupLocation.LocationType == LocationType.LocalRemote)
                .ToList();
            Model.BackupLocationToFixIndex = 0;

            SetStage(Stage.FixBackupLocationHostLinks);
        }

        /// <summary>
        /// Handles one queued location per pass and re-enters itself until BackupLocationToFix is
        /// null. Unprepared network locations leave for the credential prompt without being
        /// removed, so the same location is retried afterwards.
        /// </summary>
        private void ProcessFixBackupLocationHostLinks()
        {
            var backupLocation = Model.BackupLocationToFix;
            if (backupLocation == null)
            {
                SetStage(Stage.DiscoverNotificationSettings);
                return;
            }

            if (backupLocation.BackupLocation.LocationType == LocationType.LocalRemote)
            {
                // Credentials are copied only when a location matches the RENTEVAN or AOS source
                // location by string form. A prepared location that matches neither is dropped
                // from the queue unchanged.
                if (preparedBackupLocations.Contains(backupLocation.BackupLocation.ToString()))
                {
                    // The RENTEVAN and AOS backup location could be on the same share,
                    // so re-use the credentials supplied for the matching source backup location

                    // VM Backup
                    if (backupLocation.BackupLocation.ToString().Equals(Model.RentevanBackupLocation?.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Matched source backup location '{backupLocation}', re-using credentials");
                        var rentevanCredentials = ((NetworkBackupLocation)Model.RentevanBackupLocation).Credential;
                        ((NetworkBackupLocation)backupLocation.BackupLocation).Credential = new NetworkCredential("", rentevanCredentials.Username, rentevanCredentials.Password, rentevanCredentials.Domain);
                        operationEnvironment.UpdateBackupLocation(backupLocation.BackupLocation, false);
                    }

                    // Offsite Server
                    if (backupLocation.BackupLocation.ToString().Equals(Model.AosBackupLocation?.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Matched source backup location '{backupLocation}', re-using credentials");
                        var aosCredentials = ((NetworkBackupLocation)Model.AosBackupLocation).Credential;
                        ((NetworkBackupLocation)backupLocation.BackupLocation).Credential = new NetworkCredential("", aosCredentials.Username, aosCredentials.Password, aosCredentials.Domain);
                        operationEnvironment.UpdateBackupLocation(backupLocation.BackupLocation, true);
                    }
                }
                else
                {
                    SetStage(Stage.RequestNetworkBackupLocationCredentials);
                    return;
                }
            }

            if (backupLocation.BackupLocation.LocationType == LocationType.LocalLocation)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Resetting Local BackupLocation Sharing Details");

                if (model.RENTEVANPresent)
                {
                    operationEnvironment.ResetBackupLocationSharing(backupLocation.BackupLocation);
                }

                // Sharing details from the source machine are cleared for every local location.
                var localBL = (LocalBackupLocation)backupLocation.BackupLocation;
                localBL.SharedAsCredentials = new NetworkCredential();
                localBL.SharedAsPath = "";

                // Check to see if previous Host (LOCALHOST) is now on a
                // VM Host. If so, try to keep backup location as Local
                if (!string.IsNullOrEmpty(model.ConnectedToHostBackupLocation))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking if Backup Location attached to Host stayed that way");

                    var drivesLookup = operationEnvironment.RENTEVANProviderFactory.DriveProvider;
                    var localBL2 = (LocalBackupLocation)backupLocation.BackupLocation;
                    // A drive not found by volume serial on this machine is taken to still sit on
                    // the previous host. The location is then linked to that host.
                    var drive = drivesLookup.GetSingleDrive(localBL2.VolumeSerialNumber, true);
                    if (drive == null)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Drive is still attached to previous Host, setting as RemoteLocal");
                        operationEnvironment.ConnectBackupLocationsToNewLocalhost(backupLocation.BackupLocation, model.ConnectedToHostBackupLocation);
                    }
                    else
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Drive found attached to Localhost, setting as LocalLocal");
                    }
                }
            }

            // Removes the location just handled. The index stays 0, so the next pass takes the new
            // head of the list.
            Model.BackupLocationsNeedingFix.RemoveAt(Model.BackupLocationToFixIndex);
            SetStage(Stage.FixBackupLocationHostLinks);
        }

        /// <summary>
        /// Stops the wizard with the offending location if a product found in the backup has no
        /// selected config version.
        /// </summary>
        private void ProcessConfigBackupsCheck()
        {
            var prefaceMessage = "No Configuration found in the specified backup location folder. Please go to the previous screen and select another location. ";

            if (Model.RENTEVANPresent)
            {
                if (model.SelectedRENTEVANConfigBackupVersion == default(DateTime))
                {
                    throw new InvalidDataException(prefaceMessage + Environment.NewLine + Model.RentevanBackupLocation);
                }
            }

            if (Model.AOSPresent)
            {
                if (model.SelectedAOSConfigBackupVersion == default(DateTime))
                {
                    throw new InvalidDataException(prefaceMessage + Environment.NewLine + Model.AosBackupLocation);
                }
            }

            SetStage(Stage.GetCurrentLocalhost);
        }

        /// <summary>
        /// Gathers installations from both source locations, merging by key. It then derives
        /// RENTEVANPresent and AOSPresent from the value flags, true meaning offsite server. A location
        /// given without any matching installation is an error.
        /// </summary>
        private void ProcessPopulateInstallations()
        {
            model.AllInstallations = new Dictionary<string, bool>();

            if (Model.RentevanBackupLocation != null)
            {
                AddInstallation(Model.RentevanBackupLocation, false);
            }

            if (Model.AosBackupLocation != null)
            {
                AddInstallation(Model.AosBackupLocation, true);
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {model.AllInstallations.Count} installation backups:");
            if (model.AllInstallations.Count == 0)
            {
                // Reports the RENTEVAN location even when only an AOS location was given.
                throw new InvalidDataException($"No backed up configuration was found on the following location: {Model.RentevanBackupLocation} ");
            }

            model.RENTEVANPresent = false;
            model.AOSPresent = false;
            foreach (KeyValuePair<string, bool> item in model.AllInstallations)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), item.Key);
                if (item.Value)
                {
                    model.AOSPresent = true;
                }
                else
                {
                    model.RENTEVANPresent = true;
                }
            }

            if (Model.RentevanBackupLocation != null && !model.RENTEVANPresent)
            {
                throw new InvalidDataException($"No backed up configuration was found on the following location: {Model.RentevanBackupLocation}");
            }

            if (Model.AosBackupLocation != null && !model.AOSPresent)
            {
                throw new InvalidDataException($"No backed up configuration was found on the following location: {Model.AosBackupLocation}");
            }

            SetStage(Stage.SelectInstallation);
        }

        /// <summary>
        /// On duplicate keys, the entry added first keeps its flag.
        /// </summary>
        private void AddInstallation(BackupLocation backupLocation, bool isObs)
        {
            var configInstallations = RENTEVANConfigRestoreProvider.GetAvailableConfigBackupInstallations(backupLocation, isObs);
            model.AllInstallations = model.AllInstallations
                .Concat(configInstallations)
                .GroupBy(d => d.Key)
                .ToDictionary(d => d.Key, d => d.First().Value);
        }

        /// <summary>
        /// Snapshots hosts and the first Hyper-V cluster from the current installation before the
        /// restore overwrites them, for DetectAttachToVMHost. Without RENTEVAN it jumps straight to the
        /// AOS restore.
        /// </summary>
        private void ProcessCurrentLocalHost()
        {
            if (!Model.RENTEVANPresent)
            {
                SetStage(Stage.RestoreAOSConfig);
                return;
            }

            using (var uow = RENTEVANProviderFactory.Config.GetConfigUow(true))
            {
                Model.LocalhostData = new LocalhostData();
                Model.LocalhostData.Hosts = uow.Hosts.GetBase(false, true).ToList();

                Model.LocalhostData.Cluster = uow.Clusters.Get(ClusterType.HyperVCluster).FirstOrDefault();
            }

            SetStage(Stage.RestoreRENTEVANConfig);
        }

        /// <summary>
        /// Add config restore complete flag to backup and offline databases
        /// </summary>
        private void ProcessConfigRestoreDbFlagSetup()
        {
            if (Model.RENTEVANPresent)
            {
                using (var uow = RENTEVANProviderFactory.Config.GetConfigUow(false))
                {
                    uow.Globals.Set(Globals.ConfigRestored, true);
                    Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Saved ConfigRestored in ConfigDB");
                    uow.SaveChanges();
                }
            }

            if (Model.AOSPresent)
            {
                using (var uow = operationEnvironment.AosConfig.GetConfigUow(false))
                {
                    uow.Globals.Set(Globals.ConfigRestored, true);
                    Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Saved ConfigRestored in ConfigDB");
                    uow.SaveChanges();
                }
            }

            SetStage(Stage.DiscoverBackupLocations);
        }

        /// <summary>
        /// With more than one installation this stage queues nothing and waits for the user to
        /// choose. Otherwise the last path segment of the single key becomes the selected
        /// installation.
        /// </summary>
        private void ProcessSelectInstallation()
        {
            if (model.AllInstallations.Count > 1)
            {
                //the user gets to select which installation to use
                return;
            }
            // get the installation name
            var backupInstallationList = model.AllInstallations.Select(i => i.Key.Split(System.IO.Path.DirectorySeparatorChar).Last()).ToList();

            // Assign the "selected installation" to the only installation
            model.SelectedInstallation = backupInstallationList[0];
            SetStage(Stage.PopulateRENTEVANConfigBackupVersion);
        }

        /// <summary>
        /// Discover all notification settings for RENTEVAN
        /// </summary>
        private void ProcessDiscoverNotificationSettings()
        {
            if (model.RENTEVANPresent)
            {
                model.AllNotificationSettings = OperationEnvironment.GetNotificationSettingList();
            }
            SetStage(Stage.FixNotificationSettings);
        }

        /// <summary>
        /// Fix notification settings that are not valid for when using the AATC tool
        /// </summary>
        private void ProcessFixNotificationSettings()
        {
            if (model.RENTEVANPresent)
            {
                foreach (NotificationSetting notification in model.AllNotificationSettings)
                {
                    using (var uow = RENTEVANProviderFactory.Config.GetConfigUow(false))
                    {
                        var updatedServers = new List<NotificationServer>();
                        foreach (NotificationServer server in notification.NotificationServers)
                        {
                            switch (server.NotificationServerType)
                            {
                                //as the credentials are unknown, set to null
                                case NotificationServerType.Email:
                                    EmailNotificationServer serverEmail = (EmailNotificationServer)server;
                                    serverEmail.SmtpCredential = null;
                                    break;
                                case NotificationServerType.EventLog:
                                    EventLogNotificationServer serverEventLog = (EventLogNotificationServer)server;
                                    serverEventLog.HostCredential = null;
                                    break;
                            }
                            updatedServers.Add(server);
                        }

                        uow.NotificationSettings.UpdateNotificationServers(updatedServers, notification.ID);
                        uow.SaveChanges();
                    }
                }

            }
            SetStage(Stage.Final);
        }
    }
}
