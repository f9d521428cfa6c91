using Lannoto.Apps.AttachConfig.Contracts;
using Lannoto.Base.Collections;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Providers.OffsiteServer.CmcLink.Helpers;
using IProviderFactory = Lannoto.Contracts.Interfaces.IProviderFactory;
using IConfigContext = Lannoto.Contracts.Interfaces.Config.IConfigContext;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Lannoto.Apps.AttachConfig.Logic
{
    /// <summary>
    /// Drives the wizard as a state machine. Every stage change is queued and run on one worker
    /// thread, so stage handlers run one at a time in enqueue order, and each handler picks the
    /// next stage with SetStage.
    /// </summary>
    public class Controller : IController
    {
        private Thread thread;
        /// <summary>
        /// Holds stage-change actions for the controller thread; Enqueue in SetStage waits at most
        /// 3 minutes for room, so a stalled thread makes callers fail instead of blocking forever.
        /// </summary>
        private readonly BlockingQueueV2<Action> pendingActions = new BlockingQueueV2<Action>(10); // soft limit of 10 prevents enqueue'ing new actions after large numbers of old ones are down
        private IOperationEnvironment operationEnvironment;
        private Model model;
        private IView view;
        private Stage currentStage = Stage.Initial;
        private const string profileMissingMessage = "Lannoto profile folders do not exist. Please start the Lannoto services to create the required profile folders.";

        private Exception error;

        /// <summary>
        /// Keys are BackupLocation.ToString() values, compared case-insensitively, so the same path
        /// in different casing is prepared only once.
        /// </summary>
        private readonly HashSet<string> preparedBackupLocations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ILogProvider Logger => operationEnvironment.Logger;
        /// <summary>
        /// Allowed transitions from each stage. OnSetStage throws on any target not listed here,
        /// except Error, Aborted, and Welcome when an error is recorded. A stage with no entry
        /// (Final, RequestSourceLocalhostIp) accepts nothing further from the Process methods.
        /// </summary>
        private readonly Dictionary<Stage, IList<Stage>> validNextStages = new Dictionary<Stage, IList<Stage>>
        {
            { Stage.Initial, new[] { Stage.InitialValidation } },
            { Stage.InitialValidation, new[] { Stage.StopServices } },
            { Stage.StopServices, new[] { Stage.Welcome } },
            { Stage.Welcome, new[] { Stage.GetDestDedupServiceId } },
            { Stage.GetDestDedupServiceId, new[] { Stage.PopulateAttachConfigParams } },
                // PopulateInstallations stage can lead to request more credentials stages on backup locations
            { Stage.PopulateAttachConfigParams, new[] { Stage.PopulateInstallations } },
            { Stage.PopulateInstallations, new[] { Stage.SelectInstallation, Stage.PopulateAOSConfigBackupVersion, Stage.PopulateRENTEVANConfigBackupVersion } },
            { Stage.SelectInstallation, new[] { Stage.PopulateRENTEVANConfigBackupVersion } },
            { Stage.PopulateRENTEVANConfigBackupVersion, new[] { Stage.PopulateAOSConfigBackupVersion } },
            { Stage.PopulateAOSConfigBackupVersion, new[] { Stage.CheckIfConfigBackupsExist } },
            { Stage.CheckIfConfigBackupsExist, new[] { Stage.GetCurrentLocalhost } },
                    // Leads to restoring RENTEVAN and AOS, passing on unzipped folder to next stage
            { Stage.GetCurrentLocalhost, new[] { Stage.RestoreRENTEVANConfig, Stage.RestoreAOSConfig } },
            { Stage.RestoreRENTEVANConfig, new[] { Stage.RestoreAOSConfig } },
            { Stage.RestoreAOSConfig, new[] { Stage.CheckFixHostsRequired, Stage.GetSourceDedupServiceId } },
            { Stage.CheckFixHostsRequired, new[] { Stage.RequestSourceLocalhostIp, Stage.FixHosts } },
            { Stage.RequestSourceLocalhostIp, new[] { Stage.FixHosts } },
            { Stage.FixHosts, new[] { Stage.FixNewLocalhost } },
            { Stage.FixNewLocalhost, new[] { Stage.GetSourceDedupServiceId } },
            { Stage.GetSourceDedupServiceId, new[] { Stage.FixDestDedupServiceId } },
                    // Leads to setting AOS and RENTEVAN master encryption key after reading it from config backup
            { Stage.FixDestDedupServiceId, new[] { Stage.FixAosCmcUserAccountPassword, Stage.FixMasterEncryptionKey } },
            { Stage.FixAosCmcUserAccountPassword, new[] { Stage.FixAttachConfigRestorePassword } },
            { Stage.FixAttachConfigRestorePassword, new[] { Stage.FixMasterEncryptionKey } },
            { Stage.FixMasterEncryptionKey,  new[] { Stage.ConfigRestoreDbFlagSetup } },
                    // Before this point we need to be sure DB files were invalidated as an error
                    // occuring after could cause new services to start overwritting restored config
            { Stage.ConfigRestoreDbFlagSetup, new[] { Stage.DiscoverBackupLocations } },
            { Stage.DiscoverBackupLocations, new[] { Stage.FixBackupLocationHostLinks } },
            { Stage.FixBackupLocationHostLinks, new[] { Stage.FixBackupLocationHostLinks, Stage.RequestNetworkBackupLocationCredentials, Stage.DiscoverNotificationSettings } },
            { Stage.RequestNetworkBackupLocationCredentials, new[] { Stage.FixBackupLocationHostLinks } },
                    // Leads to notification settings CMC emails setting fix if applicable
            { Stage.DiscoverNotificationSettings, new[] { Stage.FixNotificationSettings } },
                    // Cannot go to final stage without deciding how to fix all password emails
            { Stage.FixNotificationSettings, new[] { Stage.Final } },

            { Stage.Error, new[] { Stage.PopulateAttachConfigParams, Stage.Welcome } }, // technically could go anywhere from here but the error handler always chooses to go to one of two alternative points
            { Stage.Aborted, new[] { Stage.PopulateAttachConfigParams, Stage.Welcome } }
        };



        public void AttachOperationEnvironment(IOperationEnvironment operationEnvironment) => this.operationEnvironment = operationEnvironment;
        public void AttachModel(Model model) => this.model = model;
        public void AttachView(IView view) => this.view = view;

        public IOperationEnvironment OperationEnvironment => operationEnvironment;
        public Model Model => model;

        private IProviderFactory RENTEVANProviderFactory => operationEnvironment.RENTEVANProviderFactory;

        private IConfigRestoreProvider RENTEVANConfigRestoreProvider => operationEnvironment.RENTEVANConfigRestoreProviderFactory.ConfigRestoreProvider;
        private IConfigRestoreProvider AOSConfigRestoreProvider => operationEnvironment.AOSConfigRestoreProviderFactory.ConfigRestoreProvider;

        private IOperationSettings Settings => operationEnvironment.Settings;

        /// <summary>
        /// Attach the operation environment, model and view before calling this. Logger is read
        /// through the operation environment, so a missing environment gives a
        /// NullReferenceException, not the InvalidOperationException below.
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

            // The first stage is queued before the thread exists. Run dequeues it once the thread
            // starts, so no stage is lost.
            SetStage(Stage.InitialValidation);

            thread = new Thread(Run);
            thread.Start();
        }

        /// <summary>
        /// Used when starting another import after the thread has ended in Aborted, Error or Final.
        /// Stale queued stages are dropped first so they don't run against the new operation.
        /// </summary>
        public void RestartThread()
        {
            //Clears pending actions and restarts the thread, if it has stopped, for a new Config Import operation
            pendingActions.DequeueAll();

            if (!thread.IsAlive)
            {
                thread = new Thread(Run);
                thread.Start();
            }
        }

        public void Abort() => SetStage(Stage.Aborted);

        public bool IsReady => currentStage == Stage.Aborted || currentStage == Stage.Error || currentStage == Stage.Final;

        /// <summary>
        /// Only the first error is kept. Later assignments are ignored until OnSetStage clears the
        /// field on a normal transition, so the root cause isn't overwritten by follow-on failures.
        /// </summary>
        public Exception Error
        {
            get { return error; }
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

                // SetStage is called outside the lock because it may block while the queue is
                // full.
                if (enterErrorStage) SetStage(Stage.Error);
            }
        }

        public string ProfileMissingMessage => profileMissingMessage;

        /// <summary>
        /// Thread-safe. The view and handlers both call this, and the change happens later on the
        /// controller thread.
        /// </summary>
        public void SetStage(Stage stage)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Queuing set stage " + stage);

            // Don't queue for more than 3m -> soft max depth of queue is 10 so if no progress in 2:20m we're probably stuck, error will trigger after another 30s
            pendingActions.Enqueue(() => OnSetStage(stage), (Deadline)(3 * 60 * 1000));
        }

        public Stage GetCurrentStage() => currentStage;

        /// <summary>
        /// The null providerFactory falls back to the RENTEVAN factory. A success is cached by location
        /// string, so repeat calls skip the prepare step. Failure throws ApplicationException,
        /// except for the case filtered below.
        /// </summary>
        public void PrepareBackupLocation(BackupLocation location, IProviderFactory providerFactory)
        {
            if (location == null)
            {
                throw new InvalidDataException("Backup location could not be null.");
            }

            if (providerFactory == null)
            {
                providerFactory = operationEnvironment.RENTEVANProviderFactory;
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Preparing backup location: " + location);

            try
            {
                if (preparedBackupLocations.Contains(location.ToString()))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Already prepared");
                    return;
                }

                // The result is cached only on success, so a failed location is tried again on the
                // next call.
                if (providerFactory.BackupLocationPoolManager.PrepareBackupLocation(providerFactory.DriveProvider, Logger, location, false, false))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Successful");
                    preparedBackupLocations.Add(location.ToString());
                }
                else
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Location could not be prepared");
                    throw new ApplicationException("Backup location is not accessible");
                }
            }
            //We not always need network credentails for every action. Inthe likes of RENTEVAN Attach Config operation
            //on a same host (where we are creating the drive letter), we get a windows error telling us
            //that there is already mapping. We can still try to continue and fix this later (which we do)
            catch (Exception e) when (e.InnerException != null && e.InnerException.Message.StartsWith("[Windows Error 1219]"))
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "It might be that we already have access. Therefore we are ignoring [Windows Error 1219] and try to continue.", e);
            }
        }

        /// <summary>
        /// Worker loop: runs queued actions until the stage is Aborted, Error or Final. A
        /// validation failure sends the user back to Welcome. Any other failure enters Error, and
        /// the thread then ends either way.
        /// </summary>
        private void Run()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Controller thread started");

            try
            {
                Action action;
                do
                {
                    // With an infinite deadline, a false result can only mean the queue was
                    // closed.
                    if (!pendingActions.Dequeue(out action, Deadline.Infinite))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "pendingActions queue closed unexpectedly");
                        throw new ApplicationException("An unexpected error has occurred, check the log file for details.");
                    }

                    action();
                } while (!IsReady);

                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Controller thread stopped in stage {currentStage}");
            }
            catch (ValidationException e)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Validation failed", e);

                lock (this)
                {
                    if (error == null)
                    {
                        error = e;
                    }
                }

                // Called directly, not queued. The thread is ending, so a queued action would
                // never be dequeued. The error is already set, so Welcome is allowed from any
                // stage.
                OnSetStage(Stage.Welcome);
            }
            catch (Exception e)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Controller thread error", e);

                lock (this)
                {
                    if (error == null)
                    {
                        error = e;
                    }
                }

                // Skipped when already in Error, so a failure inside the error stage's own
                // processing can't loop.
                if (currentStage != Stage.Error)
                {
                    try
                    {
                        OnSetStage(Stage.Error);
                    }
                    catch (Exception)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to enter/process error stage", e);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the controller thread only. It updates currentStage, tells the view, then runs
        /// the stage handler. The handler usually queues the next stage, so the chain moves forward
        /// one dequeue at a time.
        /// </summary>
        private void OnSetStage(Stage stage)
        {
            bool isValidStageTransition;
            if (stage == Stage.Error || stage == Stage.Aborted) // always allow error or aborted to be transitioned to, whatever the initial stage is
            {
                isValidStageTransition = true;
            }
            else if (stage == Stage.Welcome && error != null)  // always allow welcome to be transition to if there was an error, regardless of initial stage
            {
                isValidStageTransition = true;
            }
            else
            {
                try
                {
                    // A normal forward step clears the stored error. Once the wizard moves on, the
                    // earlier failure no longer blocks Welcome or Error handling.
                    error = null;
                    isValidStageTransition = validNextStages[currentStage].Contains(stage);
                }
                catch (KeyNotFoundException)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"No transitions defined for {currentStage}");
                    isValidStageTransition = false;
                }
            }

            if (isValidStageTransition)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Stage transition: {currentStage} -> {stage}");
                currentStage = stage;
                // The view is notified before the handler runs, so the screen changes even if the
                // handler then throws.
                view.OnEnterStage(stage);
                ProcessStage(stage);
            }
            else
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Stage transition not allowed: {currentStage} -> {stage}");
                throw new ApplicationException("An unexpected error has occurred, check the log file for details.");
            }
        }

        /// <summary>
        /// Stages with no case here (Welcome, PopulateAttachConfigParams, RequestSourceLocalhostIp,
        /// RequestNetworkBackupLocationCredentials, Error, Aborted) do no work. They wait for the
        /// view to call SetStage after user input.
        /// </summary>
        private void ProcessStage(Stage stage)
        {
            //Stop when in new stage should not be executed but handled separately from ProcessStage after View.OnEnterStage callback
            Action action;
            switch (stage)
            {
                case Stage.InitialValidation: action = ProcessInitialValidationChecks; break;
                case Stage.StopServices: action = ProcessStopServices; break;
                case Stage.GetDestDedupServiceId: action = ProcessGetDestDedupServiceId; break;
                case Stage.PopulateInstallations: action = ProcessPopulateInstallations; break;
                case Stage.PopulateRENTEVANConfigBackupVersion: action = ProcessPopulateRENTEVANConfigBackupVersion; break;
                case Stage.PopulateAOSConfigBackupVersion: action = ProcessPopulateAOSConfigBackupVersion; break;
                case Stage.CheckIfConfigBackupsExist: action = ProcessConfigBackupsCheck; break;
                case Stage.GetCurrentLocalhost: action = ProcessCurrentLocalHost; break;
                case Stage.RestoreRENTEVANConfig: action = ProcessRestoreRENTEVANConfig; break;
                case Stage.RestoreAOSConfig: action = ProcessRestoreAOSConfig; break;
                case Stage.CheckFixHostsRequired: action = ProcessCheckFixHostsRequired; break;
                case Stage.FixHosts: action = ProcessFixHosts; break;
                case Stage.FixAosCmcUserAccountPassword: action = ProcessFixAosCmcUserAccountPassword; break;
                case Stage.FixAttachConfigRestorePassword: action = ProcessFixAttachConfigRestorePassword; break;
                case Stage.FixNewLocalhost: action = ProcessFixNewLocalhost; break;
                case Stage.GetSourceDedupServiceId: action = ProcessGetSourceDedupServiceId; break;
                case Stage.FixMasterEncryptionKey: action = ProcessFixMasterEncryptionKey; break;
                case Stage.ConfigRestoreDbFlagSetup: action = ProcessConfigRestoreDbFlagSetup; break;
                case Stage.DiscoverBackupLocations: action = ProcessDiscoverBackupLocations; break;
                case Stage.FixBackupLocationHostLinks: action = ProcessFixBackupLocationHostLinks; break;
                case Stage.FixDestDedupServiceId: action = ProcessFixDestDedupServiceId; break;
                case Stage.SelectInstallation: action = ProcessSelectInstallation; break;
                case Stage.FixNotificationSettings: action = ProcessFixNotificationSettings; break;
                case Stage.DiscoverNotificationSettings: action = ProcessDiscoverNotificationSettings; break;
                case Stage.Final:
                    // Final queues no further stage, and the services restart is its only effect.
                    // Run exits after this because IsReady becomes true.
                    action = null;
                    //On Final stage automatically call of restart services on RENTEVAN operation
                    if (Settings.SuppressStopAndStartServices)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping StartServices");
                    }
                    else
                    {
                        RENTEVANConfigRestoreProvider.StartServices();
                    }
                    break;
                default: action = null; break;
            }

            if (action != null)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Processing stage {stage}");
                action();
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Processed stage {stage}");
            }
        }

        /// <summary>
        /// Throws ValidationException, which Run maps to the Welcome stage rather than Error. The
        /// order is profile folders, then open consoles, then existing configuration.
        /// </summary>
        private void ProcessInitialValidationChecks()
        {
            const string rentevan = "Lannoto VM Backup";
            const string aos = "Lannoto Offsite Server";

            //check if the lannoto folders exist
            if (!operationEnvironment.IsLannotoFolderExists())
            {
                throw new ValidationException(ProfileMissingMessage);
            }

            //check if any of UI are open
            bool uiOpenRENTEVAN = operationEnvironment.IsUiOpen(false);
            bool uiOpenAOS = operationEnvironment.IsUiOpen(true);
            if (uiOpenAOS || uiOpenRENTEVAN)
            {

                var message = new StringBuilder();

                if (uiOpenRENTEVAN && uiOpenAOS)
                {
                    message.Append(rentevan + " and " + aos + " management console are ");
                }
                else if (uiOpenRENTEVAN)
                {
                    message.Append(rentevan + " management console is ");
                }
                else
                {
                    message.Append(aos + " management console is ");
                }

                message.Append("currently open. Please close before proceeding");

                throw new ValidationException(message.ToString());
            }

            //check if any of services have identities
            //both RENTEVAN and AOS are checked, assuming that we always install Business version.
            bool newInstallRENTEVAN = operationEnvironment.IsNewInstallation(false);
            bool newInstallAos = operationEnvironment.IsNewInstallation(true);
            // The import continues only when both products report a new installation. Either one
            // already configured stops it.
            if (!(newInstallAos && newInstallRENTEVAN))
            {
                var message = new StringBuilder();

                if (!newInstallRENTEVAN && !newInstallAos)
                {
                    message.Append(rentevan + " and " + aos + " are ");
                }
                else if (!newInstallRENTEVAN)
                {
                    message.Append(rentevan + " is ");
                }
                else
                {
                    message.Append(aos + " is ");
                }

                message.Append("already configured. New configuration import can only be done to un-configured installations.");

                throw new ValidationException(message.ToString());

            }
            SetStage(Stage.StopServices);
        }

        private void ProcessStopServices()
        {
            // With the suppress setting on, services are left running and the import proceeds
            // anyway.
            if (Settings.SuppressStopAndStartServices)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping StopServices");
            }
            else
            {
                StopLannotoServices();
            }

            SetStage(Stage.Welcome);
        }

        //Public because it's used for Scheduled Attach Config operation
        //therefore we dont need to do full config assembly.
        public void StopLannotoServices()
        {
            RENTEVANConfigRestoreProvider.StopServices();
        }

        private void ProcessGetDestDedupServiceId()
        {
            Model.DestDedupServiceId = OperationEnvironment.GetDedupServiceId();
            SetStage(Stage.PopulateAttachConfigParams);
        }

        /// <summary>
        /// Picks the newest RENTEVAN config backup version. If none is found, the selection keeps its
        /// default DateTime, and CheckIfConfigBackupsExist treats that as "nothing found".
        /// </summary>
        private void ProcessPopulateRENTEVANConfigBackupVersion()
        {
            // Scan for available backup versions for config files
            // We enumerate immediately for better error handling, it's not expected the enumerable will contain many items (generally just 1)
            if (Model.RentevanBackupLocation != null)
            {
                // ToArray forces enumeration here, so provider failures surface inside this stage.
                // Descending order puts the latest version at index 0.
                DateTime[] rentevanBackups = RENTEVANConfigRestoreProvider.GetAvailableConfigBackupVersions(Model.RentevanBackupLocation, model.SelectedInstallation, false).OrderByDescending(v => v).ToArray();
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {rentevanBackups.Length} RENTEVAN config backups:");
                foreach (var version in rentevanBackups)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), version.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")); // Invariant, ISO 8601-1:2019
                }

                // safe to use rentevanBackups[0] as the array is checked to be non-empty
                if (rentevanBackups.Any()) Model.SelectedRENTEVANConfigBackupVersion = rentevanBackups[0];
            }
            SetStage(Stage.PopulateAOSConfigBackupVersion);
        }

        /// <summary>
        /// Same as the RENTEVAN version above, with the AOS provider and the isAos flag set to true.
        /// </summary>
        private void ProcessPopulateAOSConfigBackupVersion()
        {
            // Scan for available backup versions for config files
            // We enumerate immediately for better error handling, it's not expected the enumerable will contain many items (generally just 1)
            if (Model.AosBackupLocation != null)
            {
                var aosBackups = AOSConfigRestoreProvider.GetAvailableConfigBackupVersions(Model.AosBackupLocation, model.SelectedInstallation, true).OrderByDescending(v => v).ToArray();
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {aosBackups.Length} AOS config backups:");
                foreach (var version in aosBackups)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), version.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")); // Invariant, ISO 8601-1:2019
                }

                // safe to use aosBackups[0] as the array is checked to be non-empty
                if (aosBackups.Any()) Model.SelectedAOSConfigBackupVersion = aosBackups[0];
            }

            SetStage(Stage.CheckIfConfigBackupsExist);
        }

        /// <summary>
        /// Unzips the selected RENTEVAN backup and keeps its temp folder. The AOS restore and the
        /// source dedup ID lookup read that folder later.
        /// </summary>
        private void ProcessRestoreRENTEVANConfig()
        {
            // Perform restore if we found a suitable config backup
            if (model.SelectedRENTEVANConfigBackupVersion != default(DateTime))
            {
                IConfigRestoreParams restoreParams = RENTEVANConfigRestoreProvider.RestoreConfiguration(Model.RentevanBackupLocation,
                     Model.SelectedRENTEVANConfigBackupVersion,
                     Model.SelectedInstallation,
                     false,
                     false,
                     null
                     );
                Model.RestoredConfigTempFolder = restoreParams.NewUnzipFolder;
            }
            SetStage(Stage.RestoreAOSConfig);
        }
        private void ProcessRestoreAOSConfig()
        {
            // When RENTEVAN already restored, the AOS restore is told so and the RENTEVAN temp folder is
            // kept. Otherwise the AOS unzip folder becomes the one used by later stages.
            bool doRENTEVANConfig = !string.IsNullOrEmpty(Model.RestoredConfigTempFolder);
            if (model.SelectedAOSConfigBackupVersion != default(DateTime))
            {
                IConfigRestoreParams restoreParams = AOSConfigRestoreProvider.RestoreConfiguration(Model.AosBackupLocation,
                     Model.SelectedAOSConfigBackupVersion,
                     Model.SelectedInstallation,
                     true,
                     doRENTEVANConfig,
                     model.AttachConfigRestorePassword
                     );
                if (!doRENTEVANConfig)
                {
                    Model.RestoredConfigTempFolder = restoreParams.NewUnzipFolder;
                }
            }
            SetStage(Stage.CheckFixHostsRequired);
        }

        /// <summary>
        /// Resolves the host name by asking the Hyper-V provider about the host with address
        /// LOCALHOST.
        /// </summary>
        private string GetLocalHostName()
        {
            return operationEnvironment.AOSProviderFactory.GetHyperVLocalHostEnvironmentProvider().GetHostName(new Host
            {
                HostAddress = "LOCALHOST",
            });
        }

        /// <summary>
        /// Returns the first IPv4 address for the label. Other addresses are only logged. On lookup
        /// failure or no IPv4 result, the label itself is returned. Null in gives null out.
        /// </summary>
        private string DiscoverHostAddressFromHostLabel(string hostLabel)
        {
            if (hostLabel == null)
                return null;

            string localHostIp = null;

            try
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"DNS lookup on {hostLabel}");
                foreach (IPAddress address in Dns.GetHostAddresses(hostLabel))
                {
                    if (localHostIp == null && address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found IP {address} ({address.AddressFamily}) [SELECTED]");
                        localHostIp = address.ToString();
                    }
                    else
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found IP {address} ({address.AddressFamily})");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed DNS lookup", e);
            }

            return localHostIp ?? hostLabel;
        }

        //This method discovers the hosts that need remapping and asks the user for the address to map them to
        private void ProcessCheckFixHostsRequired()
        {
            //table creation has to happen on the new config db's not the backup ones
            //therefore in case user restored only one version we still have to create new schema.
            if (Model.RENTEVANPresent)
            {
                // Creates the schema in the new config database before any host query below reads
                // from it.
                operationEnvironment.RENTEVANProviderFactory.Config.CreateConfigSchema();
            }

            if (Model.AOSPresent)
            {
                operationEnvironment.AOSConfigProvider.CreateConfigSchema();
            }

            Model.AllHosts = operationEnvironment.GetHosts().ToArray();
            Model.SourceHostsToRemap = operationEnvironment.GetHostsThatNeedHostAddressMapping(Model.AllHosts).ToArray();
            Model.AosHostsToRemap = operationEnvironment.GetAosHostsThatRequireMapping().ToArray(); //this consultes the restored DB and gets the list of AOS hosts that point to localhost
            if (Model.SourceHostsToRemap.Any())
            {
                // Can be null when every host to remap has a blank label. Then the DNS lookup is
                // skipped and SourceHostAddress is null.
                Model.SourceHostLabel = Model.SourceHostsToRemap
                    .Select(h => h.HostLabel)
                    .Where(label => !string.IsNullOrWhiteSpace(label))
                    .FirstOrDefault(); // just use the first one we find, they should all be the same
                Model.SourceHostAddress = DiscoverHostAddressFromHostLabel(Model.SourceHostLabel);
                SetStage(Stage.RequestSourceLocalhostIp);
            }
            else if (Model.AosHostsToRemap.Any(h => (h.HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) || h.HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)) && h.HostType == Lannoto.Contracts.Data.Config.HostType.SingleHost)
            )
            {
                Model.SourceHostLabel = GetLocalHostName();
                SetStage(Stage.FixHosts);
            }
            else
            {
                // we should be able to just skip this stage, there is nothing to fix
                SetStage(Stage.FixHosts);
            }
        }

        /// <summary>
        /// Points each remapped host, and its backup agent, at DestHostAddress. The agent's token
        /// is cleared so it has to authenticate again. All changes are saved in one unit of work.
        /// </summary>
        private void MapLocalhostToHost(IConfigContext dbContext)
        {
            // replace LOCALHOST with the IP of the host
            using (var uow = dbContext.CreateUnitOfWork(false))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Mapping LOCALHOST to {Model.DestHostAddress}");

                foreach (var sourceHost in Model.SourceHostsToRemap)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"> Updating {sourceHost.HostLabel}");

                    var destHost = sourceHost.ToHostDei();
                    destHost.HostAddress = Model.DestHostAddress;
                    uow.Hosts.Update(destHost);

                    //keep track of the host that needs to be connected after the restore
                    //This is going to be used when the scenario ir restoring onto the same Hyper-v host
                    //has user attached the drive to another host.
                    this.model.ConnectedToHostBackupLocation = sourceHost.ID;

                    var backupAgent = uow.BackupAgents.GetByHost(destHost.Id);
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
        /// The reverse of MapLocalhostToHost. Hyper-V hosts whose label is a local IP of this
        /// machine are set back to LOCALHOST, and their agents lose their tokens.
        /// </summary>
        private void MapHostToLocalhost(IConfigContext dbContext)
        {
            // replace Host IP entries that match local IPs with LOCALHOST
            // Note: Limited to HyperV hosts, as Physical Host IP enties represent remote addresses of remote VMWare hosts
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Setting local IPs to LOCALHOST");

            using (var uow = dbContext.CreateUnitOfWork(false))
            {
                // Make sure we extract the entire list from the DB into memory first, we'll be writing to it so it becomes quite irrelevant if using a lazy enum anyway
                var ipv4HostsToCheck = uow.Hosts.Get(Lannoto.Contracts.Data.Config.HostType.HyperVHost, false, false).ToArray();

                foreach (var ipv4Host in ipv4HostsToCheck)
                {
                    if (!ipv4Host.IsLocalHost() && NetworkingUtilities.IsLocalIpAddress(ipv4Host.HostLabel) && (ipv4Host.HostType == Lannoto.Contracts.Data.Config.HostType.SingleHost))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"> Updating {ipv4Host.HostLabel}");

                        var localHostDEI = ipv4Host.ToHostDei();
                        localHostDEI.HostAddress = "LOCALHOST";
                        uow.Hosts.Update(localHostDEI);

                        var backupAgent = uow.BackupAgents.GetByHost(localHostDEI.Id);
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

        /// <summary>
        /// Read-only check against the restored DB, using cluster and host names captured before
        /// the restore. Any cluster or host missing from the restored data sets
        /// NewLocalhostDetected.
        /// </summary>
        private void DetectAttachToVMHost(IConfigContext dbContext)
        {
            using (var uow = dbContext.CreateUnitOfWork(true))
            {
                var hosts = uow.Hosts.Get(Lannoto.Contracts.Data.Config.HostType.HyperVHost, false, false);
                var clusters = uow.Clusters.Get(ClusterType.HyperVCluster);

                if ((model.LocalhostData.Cluster != null) && !clusters.Any(c => c.ClusterName == model.LocalhostData.Cluster.ClusterName))
                {
                    model.NewLocalhostDetected = true;
                }

                foreach (var host in model.LocalhostData.Hosts)
                {
                    if (!hosts.Any(h => h.HostName == host.HostName))
                    {
                        model.NewLocalhostDetected = true;
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: hosts are mapped away from LOCALHOST before local IPs are mapped to
        /// LOCALHOST, so a remapped host isn't then reset by the second pass.
        /// </summary>
        private void ProcessFixHosts()
        {
            // Reset here so the flag reflects only this run's DetectAttachToVMHost result.
            // ProcessFixDestDedupServiceId reads it later.
            model.NewLocalhostDetected = false;

            if (model.RENTEVANPresent)
            {
                using (var dbContext = RENTEVANProviderFactory.Config.DbContext)
                {
                    if (Model.SourceHostsToRemap.Any())
                    {
                        MapLocalhostToHost(dbContext);
                    }

                    MapHostToLocalhost(dbContext);

                    if (model.LocalhostData != null)
                    {
                        DetectAttachToVMHost(dbContext);
                    }
                }
            }

            if (model.AOSPresent)
            {
                using (var dbContext = operationEnvironment.AosConfig)
                using (var uow = dbContext.CreateUnitOfWork(false))
                {
                    foreach (var host in uow.ReplicationHosts.Get())
                    {
                        // A restored AOS host that pointed at localhost is given the local machine
                        // name found earlier as both label and name.
                        if (Model.AosHostsToRemap.Any(h => h.HostAddress.Equals(host.HostAddress)))
                        {
                            host.HostLabel = Model.SourceHostLabel;
                            host.HostName = Model.SourceHostLabel;
                            var dei = host.ToReplicationHostDei();
                            uow.ReplicationHosts.Update(dei);
                        }
                        else if (!(host.HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) || host.HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)) && NetworkingUtilities.IsLocalIpAddress(host.HostLabel))
                        {
                            host.HostAddress = "LOCALHOST";
                            var dei = host.ToReplicationHostDei();
                            uow.ReplicationHosts.Update(dei);
                        }
                    }
                    uow.SaveChanges();
                }
            }

            SetStage(Stage.FixNewLocalhost);
        }

        /// <summary>
        /// Gives each CMC-managed AOS account a new random password, hashed with HashV2. The
        /// username is trimmed when saved.
        /// </summary>
        private void ProcessFixAosCmcUserAccountPassword()
        {
            if (model.AOSPresent)
            {
                using (var dbContext = operationEnvironment.AosConfig)
                {
                    using (var uow = dbContext.CreateUnitOfWork(false))
                    {
                        // The restored data contains exactly the same CMC UserAccount password as the original Administrators account on the backed up server,
                        // but only the Device ID and cluster registration data has been replaced. This means that the CMC will not be able to access the
                        // AOS-R based on the new profile location alone. Auto-generate a new password for the account instead, so CMC authentication succeeds
                        foreach (var account in uow.UserAccounts.Get(true, false, true))
                        {
                            if (account.ManagedByCmc)
                            {
                                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Generate new password for user ID {account.ID} name {account.DisplayName}");

                                var password = Utilities.GenerateUserPassword();
                                var existingCredentials = (UserAccountCredential)account.Credentials;
                                UserAccountCredential newCredentials = new UserAccountCredential(existingCredentials.ID, existingCredentials.Username.Trim(), password, HashType.HashV2, 0, true);
                                uow.UserAccounts.ChangePassword(newCredentials);
                            }
                        }

                        uow.SaveChanges();
                    }
                }
            }

            SetStage(Stage.FixAttachConfigRestorePassword);
        }

        private void ProcessFixAttachConfigRestorePassword()
        {
            // Runs only when the user gave a restore password, and writes it under the fixed
            // attach-config user ID.
            if (model.AOSPresent && !string.IsNullOrEmpty(model.AttachConfigRestorePassword))
            {
                try
                {
                    using (var dbContext = operationEnvironment.AosConfig)
                    {
                        using (var uow = dbContext.CreateUnitOfWork(false))
                        {
                            UserAccountCredential newCredentials = new UserAccountCredential(Lannoto.Providers.Config.Backup.TaskParams.Constants.AttachConfigUserId, Lannoto.Providers.Config.Backup.TaskParams.Constants.AttachConfigUser, model.AttachConfigRestorePassword, HashType.HashV2, 0, true);
                            uow.Credentials.Update(newCredentials, "");
                            uow.SaveChanges();
                        }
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
        /// Checks the entered key against the restored data. A key given when none was saved is
        /// rejected, and so is a missing key when one was saved. Otherwise the key is stored.
        /// </summary>
        private void ProcessFixMasterEncryptionKey()
        {
            if (model.RENTEVANPresent)
            {
                try
                {
                    using (var dbContext = RENTEVANProviderFactory.Config.DbContext)
                    {
                        using (var uow = dbContext.CreateUnitOfWork(false))
                        {
                            var restoredMediaKey = uow.MasterEncryptionKeys.Get().ID;
                            var restorePassword = model.MasterEncryptionKey;
                            if ((restoredMediaKey is null) && !string.IsNullOrEmpty(restorePassword))
                            {
                                throw new InvalidDataException("A Backup Encryption Key is not required, as no key was set when the configuration files were backed up. Please clear it before proceeding with the Lannoto Config import operation.");
                            }
                            if ((restoredMediaKey != null) && string.IsNullOrEmpty(restorePassword))
                            {
                                throw new InvalidDataException("Encryption Key Required. Please go to previous screen and provide encryption key");
                            }

                            var key = uow.MasterEncryptionKeys.Get();
                            // When neither side has a key, an empty or null key is still written
                            // back.
                            key.Key = restorePassword;
                            uow.MasterEncryptionKeys.Set(key);
                            uow.SaveChanges();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "Failed to create attach config encryption key.", ex);
                    throw;
                }
            }

            SetStage(Stage.ConfigRestoreDbFlagSetup);
        }


        /// <summary>
        /// Deletes localhost backup agents, unlinks VMware hosts from agents, and clears the
        /// auto-created flags, so the services can create agents and hosts for this machine again.
        /// </summary>
        private void ProcessFixNewLocalhost()
        {
            if (model.RENTEVANPresent)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "New locahost HyperV host detected.");

                using (var dbContext = RENTEVANProviderFactory.Config.DbContext)
                {
                    using (var uow = dbContext.CreateUnitOfWork(false))
                    {
                        // A deferred query that is enumerated twice, by Count and by foreach. It
                        // deletes while enumerating, so its behavior depends on the repository.
                        var localhostBackupAgents = uow.BackupAgents.Get().Where(ba => ba.IsLocalHost());

                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Removing {localhostBackupAgents.Count()} localhost backup agents.");
                        foreach (var bac in localhostBackupAgents)
                        {
                            uow.BackupAgents.Delete(bac.Id);
                        }

                        var allPhysicalHosts = uow.Hosts.Get(Lannoto.Contracts.Data.Config.HostType.PhysicalHost, false, false);

                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Removing backup agent links of {allPhysicalHosts.Count()} VMware hosts.");
                        foreach (var physHost in allPhysicalHosts)
                        {
                            physHost.ManagedByBackupAgentId = null;
                            uow.Hosts.Update(physHost.ToHostDei());
                        }

                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Resetting AlreadyAutoCreatedHost and AlreadyAutoCreatedBackupAgent.");
                        uow.Globals.Set(Globals.AlreadyAutoCreatedHost, false);
                        uow.Globals.Set(Globals.AlreadyAutoCreatedBackupAgent, false);

                        uow.SaveChanges();
                    }
                }
            }

            SetStage(Stage.GetSourceDedupServiceId);
        }

        /// <summary>
        /// Reads the dedup service ID from the unzipped backup. It must differ from this install's
        /// ID, compared case-insensitively, or the import stops.
        /// </summary>
        private void ProcessGetSourceDedupServiceId()
        {
            var dedupServiceIdFile = Paths.Combine(Model.RestoredConfigTempFolder, FileAndFolderNames.ProfileFolderDedupFolderDedupServiceConnectionDetailsPath);
            Model.SourceDedupServiceId = OperationEnvironment.GetDedupServiceId(dedupServiceIdFile);

            // Throws NullReferenceException if no source ID was read.
            if (Model.SourceDedupServiceId.Equals(Model.DestDedupServiceId, StringComparison.OrdinalIgnoreCase))
            {
                throw new FieldAccessException("Source and Destination DedupService IDs cannot be identical");
            }

            SetStage(Stage.FixDestDedupServiceId);
        }

        /// <summary>
        /// Every network and local Hyper-V location is queued for fixing. The list is worked
        /// through from index 0 by FixBackupLocationHostLinks.
        /// </summary>
        private void ProcessDiscoverBackupLocations()
        {
            Model.AllBackupLocations = OperationEnvironment.GetConfiguredBackupLocations();

            // Network backup locations could have had their credentials changed, which we cannot interpret
            // User will need to provide updated credentials on the next page
            Model.BackupLocationsNeedingFix = Model.AllBackupLocations
                .Where(bl => bl.BackupLocation.LocationType == Lannoto.Contracts.Data.Config.LocationType.Network
                    || bl.BackupLocation.LocationType == Lannoto.Contracts.Data.Config.LocationType.HyperVLocal).ToList();
            Model.BackupLocationToFixIndex = 0;

            SetStage(Stage.FixBackupLocationHostLinks);
        }

        /// <summary>
        /// Handles one pending location per pass and then queues itself again. When
        /// BackupLocationToFix is null, the list is done and the flow moves on to notification
        /// settings.
        /// </summary>
        private void ProcessFixBackupLocationHostLinks()
        {
            var bl = Model.BackupLocationToFix;
            if (bl == null)
            {
                SetStage(Stage.DiscoverNotificationSettings);
                return;
            }

            if (bl.BackupLocation.LocationType == Lannoto.Contracts.Data.Config.LocationType.Network)
            {
                // Credentials are copied only from the source backup locations the wizard already
                // prepared. Other network locations go to the user for credentials.
                if (preparedBackupLocations.Contains(bl.BackupLocation.ToString()))
                {
                    // We're already authenticated on the backup location, re-use credentials found there instead
                    // of having the user provide entire new set of info

                    if (bl.BackupLocation.ToString().Equals(Model.RentevanBackupLocation?.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Matched source backup location '{bl}', re-using credentials");

                        // We know this is the right cast due to the check above
                        var rentevanNetworkLocation = (Lannoto.Contracts.Data.Config.NetworkBackupLocation)Model.RentevanBackupLocation;
                        var existingCreds = rentevanNetworkLocation.Credential;
                        // The empty first argument leaves the new credential without an ID, unlike
                        // the copied username, password and domain.
                        var fixedCreds = new Lannoto.Contracts.Data.Config.NetworkCredential("",
                            existingCreds.Username,
                            existingCreds.Password,
                            existingCreds.Domain);
                        ((Lannoto.Contracts.Data.Config.NetworkBackupLocation)bl.BackupLocation).Credential = fixedCreds;
                        OperationEnvironment.UpdateBackupLocation(bl.BackupLocation, false);
                    }
                    if (bl.BackupLocation.ToString().Equals(Model.AosBackupLocation?.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Matched source backup location '{bl}', re-using credentials");

                        var aosNetworkLocation = (Lannoto.Contracts.Data.Config.NetworkBackupLocation)Model.AosBackupLocation;
                        var existingCreds = aosNetworkLocation.Credential;
                        var fixedCreds = new Lannoto.Contracts.Data.Config.NetworkCredential("",
                            existingCreds.Username,
                            existingCreds.Password,
                            existingCreds.Domain);
                        ((Lannoto.Contracts.Data.Config.NetworkBackupLocation)bl.BackupLocation).Credential = fixedCreds;
                        OperationEnvironment.UpdateBackupLocation(bl.BackupLocation, true);
                    }
                }
                else
                {
                    // Request that the user re-enter the credentials for this network backup location
                    SetStage(Stage.RequestNetworkBackupLocationCredentials);
                    // The pending entry is not removed here. The credentials stage returns to this
                    // stage, which handles the same entry again.
                    return;
                }
            }
            else if (bl.BackupLocation.LocationType == Lannoto.Contracts.Data.Config.LocationType.HyperVLocal)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Resetting Local BackupLocation Sharing Details");

                //Restoration to VM Host may not always have RENTEVAN installed
                //this is an optional component
                if (model.RENTEVANPresent)
                {
                    OperationEnvironment.ResetBackupLocationSharing(bl.BackupLocation);
                }

                // Remove all sharing across all HyperV nodes, as the shares were validated only on the backed up Host ID, it will
                // never resolve when attached to a different host ID
                var localLocation = (Lannoto.Contracts.Data.Config.LocalBackupLocation)bl.BackupLocation;
                localLocation.SharedAsCredentials = new Lannoto.Contracts.Data.Config.NetworkCredential();
                localLocation.SharedAsPath = "";

                // If a host was remapped, check whether the drive is still attached to the previous host
                if (!String.IsNullOrEmpty(model.ConnectedToHostBackupLocation))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(),
                        "Checking if Backup Location attached to Host stayed that way");
                    var dr = operationEnvironment.RENTEVANProviderFactory.DriveProvider;
                    var driveTest= dr.GetSingleDrive(((Lannoto.Contracts.Data.Config.LocalBackupLocation) bl.BackupLocation).VolumeSerialNumber,true); 
                    // A drive found by serial number means the disk is now attached to this
                    // machine. If none is found, the location is linked to the host remapped
                    // earlier.
                    if (driveTest != null)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(),
                            "Drive found attached to Localhost, setting as LocalLocal");
                    }
                    else
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(),
                            "Drive is still attached to previous Host, setting as RemoteLocal");
                        OperationEnvironment.ConnectBackupLocationsToNewLocalhost(bl.BackupLocation, model.ConnectedToHostBackupLocation);
                    }
                }


            }

            // Remove the fixed BL from the pending list to exit the loop eventually
            Model.BackupLocationsNeedingFix.RemoveAt(Model.BackupLocationToFixIndex);
            // Re-enter loop until there are no pending backup locations
            SetStage(Stage.FixBackupLocationHostLinks);
        }

        /// <summary>
        /// Runs before anything is restored. A product present without a selected version stops the
        /// import here, before data changes.
        /// </summary>
        private void ProcessConfigBackupsCheck()
        {
            var errorText = "No Configuration found in the specified backup location folder. Please go to the previous screen and select another location. ";

            if (model.RENTEVANPresent)
            {
                if (model.SelectedRENTEVANConfigBackupVersion == default(DateTime))
                {
                    throw new InvalidDataException(errorText + Environment.NewLine + Model.RentevanBackupLocation);
                }
            }
            if (model.AOSPresent)
            {
                if (model.SelectedAOSConfigBackupVersion == default(DateTime))
                {
                    //going back to previous stage will require for user to enter credentails which is a bit worse for
                    //user desiredability(after typing all that user needs to cancel and reetype) but it is probably best way
                    //to report the failure.
                    throw new InvalidDataException(errorText + Environment.NewLine + Model.AosBackupLocation);
                }
            }

            // All good, continue with Attach Config processing...
            SetStage(Stage.GetCurrentLocalhost);
        }

        /// <summary>
        /// Builds the installation list from both source locations. Each expected product has to be
        /// found at its location, or the import stops.
        /// </summary>
        private void ProcessPopulateInstallations()
        {
            model.AllInstallations = new Dictionary<string, bool>();

            if (Model.RentevanBackupLocation != null)
            {
                AddInstallation(Model.RentevanBackupLocation);
            }

            if (Model.AosBackupLocation != null)
            {
                AddInstallation(Model.AosBackupLocation);
            }
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {model.AllInstallations.Count} installation backups:");
            
            if (model.AllInstallations.Count == 0)
            {
                // Only the RENTEVAN location is shown, even when the AOS location was the one
                // searched.
                throw new InvalidDataException(string.Format("No backed up configuration was found on the following location: {0} ", Model.RentevanBackupLocation));
            }

            model.RENTEVANPresent = false;
            model.AOSPresent = false;

            foreach (var install in model.AllInstallations)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), install.Key);
                //if value of install is false it is AOS installation otherwise it is RENTEVAN installation
                //note that the value >> bool isRENTEVANInstall
                //RENTEVAN >> True and AOS >> False
                if (install.Value)
                    model.RENTEVANPresent = true;
                else
                    model.AOSPresent = true;
            }

            if (Model.RentevanBackupLocation != null)
            {
                if (!model.RENTEVANPresent)
                {
                    throw new InvalidDataException(string.Format("No backed up configuration was found on the following location: {0}", Model.RentevanBackupLocation));
                }
            }

            if (Model.AosBackupLocation != null)
            {
                if (!model.AOSPresent)
                {
                    throw new InvalidDataException(string.Format("No backed up configuration was found on the following location: {0}", Model.AosBackupLocation));
                }
            }
            SetStage(Stage.SelectInstallation);
        }

        private void AddInstallation(Lannoto.Contracts.Data.Config.BackupLocation backupLocation)
        {
            // Merges keys case-sensitively. For a duplicate key the first value wins, so RENTEVAN
            // entries take priority over AOS entries of the same name.
            model.AllInstallations = model.AllInstallations.Concat(RENTEVANConfigRestoreProvider.GetAvailableConfigBackupInstallations(backupLocation))//the backup location passed to this has to be initialised before hand by either user input or radio button.
                .GroupBy(d => d.Key).ToDictionary(d => d.Key, d => d.First().Value);
        }

        /// <summary>
        /// Records this machine's Hyper-V hosts and cluster before the RENTEVAN restore replaces the
        /// database. DetectAttachToVMHost compares against this later.
        /// </summary>
        private void ProcessCurrentLocalHost()
        {
            if (!model.RENTEVANPresent)
            {
                SetStage(Stage.RestoreAOSConfig);
                return;
            }

            using (var dbContext = RENTEVANProviderFactory.Config.DbContext)
            {
                using (var uow = dbContext.CreateUnitOfWork(true))
                {
                    Model.LocalhostData = new LocalhostData();
                    Model.LocalhostData.Hosts = uow.Hosts.Get(Lannoto.Contracts.Data.Config.HostType.HyperVHost, false, false).ToList();     // force full enumeration
                    Model.LocalhostData.Cluster = uow.Clusters.Get(ClusterType.HyperVCluster).FirstOrDefault();
                }
            }

            SetStage(Stage.RestoreRENTEVANConfig);
        }

        /// <summary>
        /// Marks both config databases as restored before backup locations and notifications are
        /// changed, so a later failure can't let the services treat them as new and overwrite the
        /// restored data.
        /// </summary>
        private void ProcessConfigRestoreDbFlagSetup()
        {
            if (model.RENTEVANPresent)
            {
                using (var dbContext = RENTEVANProviderFactory.Config.DbContext)
                {
                    using (var uow = dbContext.CreateUnitOfWork(false))
                    {
                        uow.Globals.Set(Globals.ConfigRestored, true);
                        Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Saved ConfigRestored in ConfigDB");

                        uow.SaveChanges();
                    }
                }
            }

            if (model.AOSPresent)
            {
                using (var dbContext = operationEnvironment.AOSConfigProvider.DbContext)
                {
                    using (var uow = dbContext.CreateUnitOfWork(false))
                    {
                        uow.Globals.Set(Globals.ConfigRestored, true);
                        Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Saved ConfigRestored in ConfigDB");

                        uow.SaveChanges();
                    }
                }
            }

            SetStage(Stage.DiscoverBackupLocations);
        }

        private void ProcessFixDestDedupServiceId()
        {
            // Goes to Error without setting Error, so no message is recorded.
            if (string.IsNullOrEmpty(Model.SourceDedupServiceId))
            {
                Logger.Trace("FixDestDedupServiceId", "Trying to fix Destination DedupServiceId but the Source Id is null/empty");
                SetStage(Stage.Error);
                return;
            }
            OperationEnvironment.SetDedupServiceId(model.SourceDedupServiceId);
            // When a new local host was found, the CMC password and attach-config password stages
            // are skipped.
            if (model.NewLocalhostDetected)
            {
                //need to fix master encryption key that might have been overwritten because another host beeing detected.
                SetStage(Stage.FixMasterEncryptionKey);
            }
            else
            {
                SetStage(Stage.FixAosCmcUserAccountPassword);
            }
        }

        /// <summary>
        /// With several installations, this stage waits for the view to select one and call
        /// SetStage.
        /// </summary>
        private void ProcessSelectInstallation()
        {
            //Get installation> <installation name, Is RENTEVAN>
            if (model.AllInstallations.Count > 1)
                return;

            // Keeps only the last path segment of each installation key as the installation name.
            List<string> allInstallations = model.AllInstallations.Select(i => i.Key.Split(Path.DirectorySeparatorChar).Last()).ToList();
            model.SelectedInstallation = allInstallations[0];
            SetStage(Stage.PopulateRENTEVANConfigBackupVersion);
        }
        private void ProcessDiscoverNotificationSettings()
        {
            if (model.RENTEVANPresent)
            {
                model.AllNotificationSettings = OperationEnvironment.GetNotificationSettingList();
            }

            SetStage(Stage.FixNotificationSettings);
        }

        /// <summary>
        /// Clears the SMTP and event-log host credentials on every notification server. Each
        /// setting is saved in its own unit of work, so a failure partway through leaves the
        /// earlier settings already changed.
        /// </summary>
        private void ProcessFixNotificationSettings()
        {
            if (model.RENTEVANPresent)
            {
                // Scrub possibly invalid values in notification settings that cannot be recovered
                // by the user anyway. These are encrypted, and the only way to "fix" them is to
                // delete and re-configure them
                foreach (var setting in model.AllNotificationSettings)
                {
                    using (var dbContext = RENTEVANProviderFactory.Config.DbContext)
                    {
                        using (var uow = dbContext.CreateUnitOfWork(false))
                        {
                            var outputList = new List<NotificationServer>();
                            foreach (var server in setting.NotificationServers)
                            {
                                // Setting the default encrypted credential results in the field being removed from the DB insert/update
                                switch (server.NotificationServerType)
                                {
                                    case NotificationServerType.Email:
                                        ((EmailNotificationServer)server).SmtpCredential = default;
                                        break;
                                    case NotificationServerType.EventLog:
                                        ((EventLogNotificationServer)server).HostCredential = default;
                                        break;
                                }
                                outputList.Add(server);
                            }

                            uow.NotificationSettings.UpdateNotificationServers(outputList, setting.ID);
                            uow.SaveChanges();
                        }
                    }
                }
            }

            SetStage(Stage.Final);
        }
    }
}
