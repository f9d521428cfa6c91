/*
 * Starts and stops the physical backup service as a hosted plugin. Start runs in a fixed order:
 * tracing, TLS and certificate rules and directories, the result store, the CMC client connection,
 * then event wiring and a license check, the job scheduler and saved schedules, and last a
 * named-pipe WCF host for the core service. The static handlers pass job progress, CMC connection
 * state, license changes and notifications to CoreServiceProvider. Job progress for some operation
 * types is also broadcast over the CMC socket. Stop closes the WCF host, aborts jobs and closes
 * the callback queue, so Start must have run first.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Lannoto.Common.JobScheduler;
using Lannoto.Common.ServiceLauncher.Contracts;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Lannoto.PhysicalBackup.Providers.CmcClient;
using Lannoto.PhysicalBackup.Providers.CoreService;
using Lannoto.PhysicalBackup.Providers.ErrorReporter;
using Lannoto.PhysicalBackup.Providers.Licensing;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.PhysicalBackup.Providers.Security;
using Lannoto.PhysicalBackup.Providers.UIFunctions;


namespace Lannoto.PhysicalBackup.Plugins.Main
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets the plugin host call it through a proxy across
    /// application domain boundaries.
    /// </summary>
    public sealed class MainPlugin : MarshalByRefObject, IServicePlugin
    {
        /// <summary>
        /// Set by StartWcfServer and closed by Stop; it stays null until Start reaches its last
        /// step.
        /// </summary>
        private ServiceHost serviceHost;

        public void Dispose()
        {
        }

        public string GetPluginName()
        {
            return "Main Plugin";
        }

        public bool Init(IServiceHost host)
        {
            return true;
        }

        public bool Start()
        {
            // Runs first so every Tracer call that follows reaches both the console and the log
            // file.
            ConfigureCommonTracer();

            Tracer.Info("Starting " + GetPluginName() + "...", this);

            Tracer.Info("Setting up environment...", this);
            // Runs before the result store opens and the CMC client connects, so the TLS 1.2 and
            // certificate validation rules are already set for those steps.
            SetupEnvironment();

            ResultStoreProvider.GetInstance().Open();

            InitializeCmcClientProvider();

            //subscribe to this event so that we can send websocket messages
            ErrorReporterProvider.UpdateProgressEvent = UpdateProgressEvent;
            // These delegates are assigned before the license check and the schedule restart, so
            // events raised during those steps already reach the handlers below.
            ErrorReporterProvider.NotificationEvent = NotificationEvent;

            Tracer.Info("Checking license...", this);
            LicensingProvider.LicenseChangeEvent = LicenseChangeEvent;
            // The license check uses the CMC client instance, which was created and asked to
            // connect just above.
            LicensingProvider.cmcClient = CmcClientProvider.GetInstance();
            LicensingProvider.GetInstance().LicenseCheck();

            Tracer.Info("Starting job scheduler...", this);
            ITraceSource jobSchedulerTraceSource = ServiceTracing.InitTraceSource("JobScheduler", this);
            ServiceTracing.LogSystemInfo(jobSchedulerTraceSource, this);
            // The scheduler has to be initialized before the next step restarts the configured
            // schedules on it.
            JobScheduler.Instance.Init(jobSchedulerTraceSource);

            Tracer.Info("Starting configured schedules...", this);
            UIFunctionsProvider.StartConfiguredSchedulesOnStartUp(UpdateProgressEvent, CoreServiceProvider.StartFromScratchDetectedEvent);
            // Opened last, so callers on the named pipe only reach the core service once
            // everything above is set up.
            StartWcfServer();

            Tracer.Info("Plugin initialization done.", this);
            
            return true;
        }

        private void StartWcfServer()
        {
            Tracer.Info("Starting WCF server...", this);
            CoreServiceProvider.MainUpdateProgressEvent = UpdateProgressEvent;

            var baseAddress = new Uri(LocalWcf.Address("net.pipe://localhost/LannotoPhysicalServerBackup"));
            serviceHost = new ServiceHost(typeof (CoreServiceProvider), baseAddress);
            
            // The buffer and message sizes are set to int.MaxValue and ReceiveTimeout to
            // TimeSpan.MaxValue, so neither large messages nor idle pipe sessions are cut off by
            // the binding.
            var netNamedPipeBinding = new NetNamedPipeBinding
            {
                // Set 'unlimited' timeouts for binary transport layer
                MaxBufferSize = int.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxReceivedMessageSize = int.MaxValue
            };

            // Joins the base Uri's string form with "/CoreService" to give the one endpoint this
            // host exposes.
            string coreServiceAddress = baseAddress + "/CoreService";

            serviceHost.AddServiceEndpoint(typeof(ICoreService), LocalWcf.Binding(netNamedPipeBinding), coreServiceAddress);
            serviceHost.Open();
        }

        private void InitializeCmcClientProvider()
        {
            Tracer.Info("Starting CMC client provider...", this);

            // Assigned before GetInstance and Connect, so the connection state changes raised by
            // Connect reach UpdateStatusEvent.
            CmcClientProvider.MainUpdateProgressEvent = UpdateStatusEvent;

            var cmcClientProvider = CmcClientProvider.GetInstance();

            CmcClientProvider.UIFunctions = new UIFunctionsProvider(ServiceTracing.InitTraceSource("CmcUIFunctions", this), UpdateProgressEvent, CoreServiceProvider.StartFromScratchDetectedEvent);

            cmcClientProvider.Connect();
        }

        /// <summary>
        /// Every progress update goes to the core service. A CMC broadcast is sent only when the
        /// client is connected and the operation type is allowed.
        /// </summary>
        public static void UpdateProgressEvent(object sender, JobProgress jobProgress)
        {
            CoreServiceProvider.UpdateProgressEvent(sender, jobProgress);

            CmcClientProvider cmcClientProvider = CmcClientProvider.GetInstance();

            if (CmcClientProvider.IsConnected() && IsCmcAllowedEvent(jobProgress))
            {
                CallbackQueue callbackQueue = CallbackQueue.GetInstance();

                //add all currently running jobs
                var jobProgresses = new System.Collections.Generic.List<JobProgress>();
                // The list starts with a snapshot of every job the callback queue holds as
                // running.
                jobProgresses.AddRange(callbackQueue.RunningJobs.Values);

                //see if the job has just been completed
                if ((jobProgress.JobStatus != JobStatus.Completed) &&  jobProgress.JobStatus != JobStatus.CompletedWithWarnings)
                {
                    //this is not a completed job - add it so that any progress is sent
                    jobProgresses.Add(jobProgress);
                }

                cmcClientProvider.SocketClient.BroadcastActivity(jobProgresses);
            }
        }

        /// <summary>
        /// Only Backup, Restore, NodeDiscovery and FetchChainSizeEstimations progress goes to the
        /// CMC; every other operation type is filtered out.
        /// </summary>
        private static bool IsCmcAllowedEvent(JobProgress jobProgress)
        {
            switch (jobProgress.JobOperationType)
            {
                case JobOperationTypes.Backup:
                case JobOperationTypes.Restore:
                case JobOperationTypes.NodeDiscovery:
                case JobOperationTypes.FetchChainSizeEstimations:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Every state is forwarded to the core service. Only Connected also refreshes installation
        /// details and, when SyncData returns true, sends the pending storage history, operation
        /// history and subscription usage entries, in that order.
        /// </summary>
        public static void UpdateStatusEvent(object sender, CmcConnectionState cmcConnectionState)
        {
            CoreServiceProvider.CmcConnectionStateEvent(sender, cmcConnectionState);
            if (cmcConnectionState.CmcConnectionStatus == CmcConnectionStatus.Connected)
            {
                var cmcClientProvider = CmcClientProvider.GetInstance();

                cmcClientProvider.Infrastructure.UpdateInstallationDetails();
                if (cmcClientProvider.Infrastructure.SyncData())
                {
                    cmcClientProvider.Reporting.SendPendingStorageHistoryEntries();
                    cmcClientProvider.Reporting.SendPendingOperationHistoryEntries();
                    cmcClientProvider.Billing.SendPendingSubscriptionUsageEntries();
                }
            }
        }

        public static void LicenseChangeEvent(object sender, LicenseInformation licenseInfo)
        {
            CoreServiceProvider.OnLicenseChangeEvent(sender, licenseInfo);
        }

        public static void NotificationEvent(object sender, NotificationDetailsBrief notificationDetailsBrief)
        {
            CoreServiceProvider.OnNotificationEvent(sender, notificationDetailsBrief);
        }

        /// <summary>
        /// Closes the host first so no new core service calls arrive while jobs are being aborted.
        /// </summary>
        public void Stop()
        {
            Tracer.Info("Stopping WCF server...", this);
            serviceHost.Close();
            
            Tracer.Info("Cancelling pending jobs...", this);
            // A failed abort is logged and swallowed, so the callback queue is still closed.
            try
            {
                JobScheduler.Instance.AbortAllJobsWithType();
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to stop scheduled jobs.", ex);
            }

            Tracer.Info("Closing callback queue...", this);
            CallbackQueue.GetInstance().Close();

            Tracer.Info("Plugin stopped.", this);
        }

        /// <summary>
        /// Returning null gives the remote object an infinite lease, so the proxy the host holds
        /// does not expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private void SetupEnvironment()
        {
            var communicationSecurityProvider = new CommunicationSecurityProvider(new CommunicationSecuritySettings());
            communicationSecurityProvider.EnforceTls12();
            communicationSecurityProvider.EnforceRemoteCertificateValidation();
            Utilities.CreateDirectories();
        }

        private static void ConfigureCommonTracer()
        {
            // Any exception here is swallowed so Start goes on, though tracing may then be only
            // partly configured.
            try
            {
                // With no format arguments, string.Format returns the text unchanged.
                var logFilename = string.Format("MainPlugin.log");
                var observer = new TextWriterObserver(Path.Combine(Paths.GetLogDir(), logFilename));

                DefaultSources.Main.TraceItems.Subscribe(DefaultObservers.Console);
                DefaultSources.Main.TraceItems.Subscribe(observer);

                ServiceTracing.LogSystemInfoDefaultTracer("MainPlugin");

                // Trace sources registered later are configured automatically, but only if their
                // properties carry the component name key.
                TraceSourceManager.Instance.OnRegisterSource
                    .Where(source => source.HasProperties && source.Properties.ContainsKey(ServiceTracing.componentNameKey))
                    .Subscribe(source => ServiceTracing.Configure(source));
            }
            catch
            {
            }
        }
    }
}
