/*
 * Hosts the endpoint backup agent as a service plugin. Init picks the agent profile from the
 * process arguments and sets up tracing. Start prepares the profile folders and TLS settings,
 * creates the job scheduler, the UI functions provider and, on a supported client OS only, the
 * endpoint agent controller, then opens a named-pipe WCF service. The WCF service reaches the
 * providers through static fields and static properties, so Init must run before Start. Stop shuts
 * down the controller, the WCF host, the jobs and the callback queue, each in its own try so one
 * failure does not skip the later steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reactive.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using Lannoto.Common.JobScheduler;
using Lannoto.Common.ServiceLauncher.Contracts;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Manager;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Providers.Agent.Config;
using Lannoto.EndPointBackup.Providers.Agent.CoreService;
using Lannoto.EndPointBackup.Providers.Agent.UIFunctions;
using Lannoto.EndPointBackup.Providers.JobTypes;
using Lannoto.EndPointBackup.Providers.ResultStore;
using Lannoto.EndPointBackup.Providers.Security;
using Lannoto.Store.Contracts;

namespace Lannoto.EndPointBackup.Plugins.Agent.Main
{
    using Constants = Lannoto.EndPointBackup.Common.Constants;

    /// <summary>
    /// Derives from MarshalByRefObject so the host can call it through a remoting proxy; the null
    /// lease below keeps that proxy alive.
    /// </summary>
    public sealed class MainPlugin : MarshalByRefObject, IServicePlugin, IDisposable
    {
        /// <summary>
        /// Static because the static event handlers below forward through these providers; they are
        /// assigned in Start.
        /// </summary>
        private static IUIFunctionsAgent uiFunctionsProvider;
        /// <summary>
        /// Assigned only when the client OS check in Start passes; otherwise it stays null for the
        /// life of the process.
        /// </summary>
        private static IEndpointAgentController endpointAgentController;
        private static ServiceHost serviceHost;
        /// <summary>
        /// Set by Init and read by StartWcfServer to decide whether the pipe address gets a
        /// per-process suffix.
        /// </summary>
        private bool concurrentAgentMode;

        #region IDisposable Members

        /// <summary>
        /// Nothing is released here; all shutdown work is done in Stop.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        #region IPlugin Members

        public string GetPluginName()
        {
            return "Lannoto Endpoint Agent";
        }

        public bool Init(IServiceHost host)
        {
            // Must come before Start, because the mode it returns decides the pipe address chosen
            // in StartWcfServer.
            concurrentAgentMode = Paths.SetAgentProfileNameAccordingToArgs();
            ConfigureCommonTracer();
            return true;
        }

        public bool Start()
        {
            // http://stackoverflow.com/questions/21875516/set-default-connectionlimit-for-system-net-http
            ServicePointManager.DefaultConnectionLimit = 16;

            Tracer.Info("Starting " + GetPluginName() + "...", this);
            Tracer.Info("Setting up environment...", this);
            // Runs first because it enforces TLS settings and creates the folders that the
            // scheduler, configs and log archive use.
            SetupEnvironment();
            UiFunctionsProviderAgent.ConcurrentAgentMode = concurrentAgentMode;
            Tracer.Info("Starting job scheduler...", this);
            var jobSchedulerTrace = ServiceTracing.InitTraceSource("JobScheduler");
            ServiceTracing.LogSystemInfo(jobSchedulerTrace, typeof (ServiceTracing));
            JobScheduler.Instance.Init(jobSchedulerTrace);

            var uiTrace = ServiceTracing.InitTraceSource("UiFunctions");
            // UpdateProgressEvent is handed over as the progress callback and forwards each report
            // to the static controller.
            uiFunctionsProvider = new UiFunctionsProviderAgent(ResultStoreProvider.GetInstance(),
                UpdateProgressEvent, uiTrace);
            Tracer.Info("Loading configs...", this);
            // Endpoint details are created if absent before the current config is loaded.
            EndpointDetailsProvider.GetInstance().CreateIfNotExists();
            ConfigProvider.GetInstance().GetCurrentConfig();

            var clientOsSupported = Common.Utilities.IsClientOsSupported();

            // On an unsupported OS no controller is built and no schedules start, but the WCF
            // server below still opens.
            if (clientOsSupported)
            {
                endpointAgentController = new EndpointAgentController(ResultStoreProvider.GetInstance(),
                    uiFunctionsProvider);
                UiFunctionsProviderAgent.EndpointAgentController = endpointAgentController;
                Tracer.Info("Checking SSL certificate...", this);
                EndpointAgentController.DoSslCertificateCheck();
                Tracer.Info("Starting configured schedules...", this);
                UiFunctionsProviderAgent.StartConfiguredBackupSchedules(UpdateProgressEvent);
            }
            else
            {
                Tracer.Info(
                    "Operating System not supported. Please install Lannoto Endpoint Agent on a client operating " +
                    "system.", this);
            }

            StartWcfServer();

            // NOTE: Forced subscription and profile update will occur after the Agent's WCF service is up and running.
            if (clientOsSupported)
            {
                // The controller starts only after the pipe service is listening; the log archive
                // job is scheduled only on a supported OS.
                endpointAgentController.Start();

                var logArchiveJob = new LogArchiveJob();
                JobScheduler.Instance.AddJob(logArchiveJob);
            }

            Tracer.Info("Plugin initialization done.", this);

            return true;
        }

        private void StartWcfServer()
        {
            Tracer.Info("Starting WCF server...", this);
            // ServiceHost is given a type, not an instance, so WCF creates the service objects
            // itself and they can reach these providers only through static state.
            CoreServiceProviderAgent.UiFunctionsProvider = uiFunctionsProvider;
            CoreServiceProviderAgent.EndpointAgentController = endpointAgentController;
            var baseAddress = "net.pipe://localhost/LannotoEndPointBackupAgent";
            var relativeAddress = "net.pipe://localhost/LannotoEndPointBackupAgent/CoreService";

            if (concurrentAgentMode)
            {
                var pid = Process.GetCurrentProcess().Id;

                // In concurrent mode each agent process appends its process id, so several agents
                // on one machine never share a pipe address. For example, process 4120 gets a base
                // address ending in "LannotoEndPointBackupAgent4120".
                baseAddress += pid.ToString();
                relativeAddress = Constants.GetAgentWcfServiceAddressFromPid(pid);
            }

            var baseAddressUri = new Uri(LocalWcf.Address(baseAddress));
            serviceHost = new ServiceHost(typeof (CoreServiceProviderAgent), baseAddressUri);
            // Buffer and message sizes are raised to int.MaxValue, and ReceiveTimeout is set to
            // TimeSpan.MaxValue so idle sessions are not closed by WCF's default receive timeout.
            var netNamedPipeBinding = new NetNamedPipeBinding
            {
                MaxBufferSize = int.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxReceivedMessageSize = int.MaxValue
            };
            serviceHost.AddServiceEndpoint(typeof (ICoreServiceAgent), LocalWcf.Binding(netNamedPipeBinding), LocalWcf.Address(relativeAddress));
            // If another process already listens on the same pipe address, Open throws and Start
            // does not complete.
            serviceHost.Open();
        }

        public static void UpdateProgressEvent(object sender, JobProgress jobProgress)
        {
            // Depends on Start having created the controller; the field is null when the OS check
            // failed.
            endpointAgentController.UpdateProgressEvent(jobProgress);
        }

        public static void UpdateStatusEvent(object sender, EventArgs eventArgs)
        {
            // The cast through object compiles whatever the declared types; it succeeds only when
            // the runtime type of eventArgs is EpmConnectionState, and otherwise throws
            // InvalidCastException.
            var connectionState = (EpmConnectionState) (object) eventArgs;
            CoreServiceProviderAgent.EpmConnectionStateEvent(sender, connectionState);
        }

        public static void NotificationEvent(object sender, NotificationDetailsBrief notificationDetailsBrief)
        {
            // Passes the notification straight to the WCF service's static handler.
            CoreServiceProviderAgent.OnNotificationEvent(sender, notificationDetailsBrief);
        }

        public void Stop()
        {
            // Wrapping everything on a try-catch to meet the requirement of having this plugin exit correctly on any
            // circumstance. Otherwise the plugin's dispose will hang the process, preventing it from closing.
            try
            {
                // Send backup stop command to server.
                try
                {
                    // Runs first so the server is contacted before local connections and jobs are
                    // torn down.
                    endpointAgentController.Stop();
                }
                catch (Exception errorStoppingAnything)
                {
                    Tracer.Error("Failed to disconnect from Endpoint Manager.", errorStoppingAnything);
                }
    
                // Close server connections.
                Tracer.Info("Stopping WCF server...", this);
                try
                {
                    // Client connections are closed before the host; serviceHost is null if Start
                    // never reached StartWcfServer.
                    CoreServiceProviderAgent.CloseClientConnections();

                    serviceHost?.Close();
                }
                catch (Exception errorStoppingWcfServer)
                {
                    Tracer.Error("Failed to stop WCF server.", errorStoppingWcfServer);
                }
    
                // Stop scheduled jobs from running and abort running jobs. It will wait a few seconds for the 
                // jobs to abort gracefully, otherwise it will return anyway.
                Tracer.Info("Cancelling scheduled jobs...", this);
                try
                {
                    // Backups are stopped before running jobs are aborted, so the scheduler is not
                    // asked to launch new runs while the abort is in progress.
                    uiFunctionsProvider.StopBackupsPermanently();
                    JobScheduler.Instance.AbortAllJobsWithType(false);
                    Tracer.Info("Scheduled jobs and running jobs cancelled/aborted successfully", this);
                }
                catch (Exception errorStoppingScheduledJobs)
                {
                    Tracer.Error("Failed to stop scheduled jobs.", (object) errorStoppingScheduledJobs);
                }
    
                // Close message queue
                Tracer.Info("Closing callback queue...", this);
                try
                {
                    // Closed last, after the services that could still put callbacks on the queue
                    // have been stopped.
                    CallbackQueueAgent.GetInstance().Close();
                }
                catch (Exception errorClosingCallbackQueue)
                {
                    Tracer.Error("Failed to close callback queue.", (object) errorClosingCallbackQueue);
                }
    
                Tracer.Info("Plugin stopped.", this);
            }
            catch (Exception e)
            {
                // Catches anything the inner handlers let through, so Stop always returns.
                Tracer.Error("Closing process due to an unhandled exception.", (object) e, null);
            }
        }

        #endregion

        // http://stackoverflow.com/questions/7713823/leaseexception-error-with-remotable-c-sharp-object
        public override object InitializeLifetimeService()
        {
            // A null lease makes the remoting object live for as long as the process does, instead
            // of being disconnected when the default lease expires.
            return null;
        }

        #region Private Methods

        private void SetupEnvironment()
        {
            // TLS 1.2 and remote certificate validation are enforced before any network traffic
            // starts.
            var securityProvider = new CommunicationSecurityProvider(new CommunicationSecuritySettings());
            securityProvider.EnforceTls12();
            securityProvider.EnforceRemoteCertificateValidation();
            var baseDir = Paths.GetBaseDir();
            // CreateDirectory does nothing if the folder already exists, so repeated starts are
            // harmless.
            Directory.CreateDirectory(baseDir);

            try
            {
                // Permission changes are best effort; a failure is only logged as a warning and
                // startup continues.
                Common.Utilities.DisablePermissionInheritance(baseDir);
                Common.Utilities.RemoveBuiltInUsersPermission(baseDir);
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to set profile folder permissions on " + baseDir + ".", e, this);
            }

            Common.Utilities.CreateDirectories();

            // In concurrent mode each start overwrites the profile's endpoint details with the
            // common copy.
            if (Paths.IsAgentRunningInConcurrentAgentMode())
            {
                CopyEndpointDetailsToProfile();
            }
        }

        private static void CopyEndpointDetailsToProfile()
        {
            var endpointProfileDetailsPath = Paths.GetEndpointDetailsPath();
            var endpointCommonDetailsPath = Paths.GetCommonEndpointDetailsPath();

            try
            {
                File.Copy(endpointCommonDetailsPath, endpointProfileDetailsPath, true);
            }
            catch (Exception e)
            {
                // A failed copy is written to the console and does not stop startup.
                Console.WriteLine("Failed to copy EndpointDetails.altj to profile folder. " + e.Message);
            }
        }

        //-----------------------------------------------------------------------------------------------------------------

        private static void ConfigureCommonTracer()
        {
            // Every error while setting up tracing is swallowed, so Init still returns true
            // without a plugin log.
            try
            {
                var rootDirPath = Paths.GetLogDir();
                // With no format arguments this is just the literal file name.
                var logFileName = string.Format("MainPlugin.log");
                ServiceTracing.CreatePluginLog(Path.Combine(rootDirPath, logFileName), "MainPlugin");
                // Every trace source registered after this point that has the component name
                // property is passed to ServiceTracing.Configure, including sources created later
                // in Start.
                TraceSourceManager.Instance.OnRegisterSource
                    .Where(
                        source => source.HasProperties &&
                                  source.Properties.ContainsKey(ServiceTracing.componentNameKey))
                    .Subscribe(
                        source =>
                        {
                            ServiceTracing.Configure(source);
                        });
            }
            catch
            {
            }
        }

        #endregion
    }
}
