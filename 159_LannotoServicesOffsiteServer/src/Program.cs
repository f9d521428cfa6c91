using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Providers.OffsiteServer.Config;
using Lannoto.Providers.OptionSupport;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Services.OffsiteServer.Library;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Topshelf;
using TraceLevel = Lannoto.Common.Tracing.TraceLevel;

namespace Lannoto.Services.OffsiteServer
{
    /// <summary>
    /// Entry point for the offsite backup server service.
    /// </summary>
    internal class Program
    {
        // Set the COM security levels - DCOM security, needed for WMI calls from ACE.
        [System.Runtime.InteropServices.DllImport("ole32.dll")]
        public static extern int CoInitializeSecurity(IntPtr pVoid, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1,
            RpcAuthLevel level, RpcImpLevel impers, IntPtr pAuthList, EoAuthnCap dwCapabilities, IntPtr pReserved3);

        #region Enums

        /// <summary>
        /// Specifies the level of authentication needed for client requests on a particular interface.
        /// </summary>
        public enum RpcAuthLevel
        {
            /// <summary>
            /// Uses the default authentication level for the security package.
            /// </summary>
            Default = 0,

            /// <summary>
            /// Performs no authentication.
            /// </summary>
            None = 1,

            /// <summary>
            /// Authenticates credentials only when the client establishes a relationship with the server.
            /// </summary>
            Connect = 2,

            /// <summary>
            /// Authenticates credentials only at the beginning of each remote procedure call when the server receives the request.
            /// </summary>
            Call = 3,

            /// <summary>
            /// Authenticates credentials that confirm that all of the data received is from the expected client.
            /// </summary>
            Pkt = 4,

            /// <summary>
            /// Authenticates credentials and verifies that none of the data transferred between client and server has been modified.
            /// </summary>
            PktIntegrity = 5,

            /// <summary>
            /// Authenticates credentials, verifies that none of the data transferred between client and server has been modified, and ensures that the data is only readable by the sender and receiver.
            /// </summary>
            PktPrivacy = 6
        }

        /// <summary>
        /// Represents impersonation levels for a client process.
        /// </summary>
        public enum RpcImpLevel
        {
            /// <summary>
            /// Default impersonation.
            /// </summary>
            Default = 0,

            /// <summary>
            /// The client is anonymous to the server.
            /// </summary>
            Anonymous = 1,

            /// <summary>
            /// The server process can obtain information about the client, such as security identifiers and privileges.
            /// </summary>
            Identify = 2,

            /// <summary>
            /// The server process can impersonate the client's security context while acting on behalf of the client.
            /// </summary>
            Impersonate = 3,

            /// <summary>
            /// The server process can impersonate the client's security context while acting on behalf of the client.
            /// </summary>
            Delegate = 4
        }

        /// <summary>
        /// Indicates how a client or server application is identified.
        /// </summary>
        public enum EoAuthnCap
        {
            /// <summary>
            /// No capabilities.
            /// </summary>
            None = 0x00,

            /// <summary>
            /// The communication software performs mutual authentication during the creation of a new connection.
            /// </summary>
            MutualAuth = 0x01,

            /// <summary>
            /// The server process's identity is recorded as a static array in a component's protected store when static cloaking is enabled.
            /// You must enable static cloaking when serving clients under multiple identities.
            /// </summary>
            StaticCloaking = 0x20,

            /// <summary>
            /// The communication software performs multiple logons based on the identity of the client.
            /// </summary>
            DynamicCloaking = 0x40,

            /// <summary>
            /// The client can choose to use either three-way or nonsecure binding handles when it binds to a server using all three bindings.
            /// This gives older clients the opportunity to communicate with the server during the upgrade process.
            /// </summary>
            AnyAuthority = 0x80,

            /// <summary>
            /// The communications software upgrades to a higher security label if it identifies a server with a higher label than anticipated.
            /// </summary>
            MakeFullSIC = 0x100,

            /// <summary>
            /// Uses the default authentication.
            /// </summary>
            Default = 0x800,

            /// <summary>
            /// Authenticates distributed reference count calls.
            /// </summary>
            SecureRefs = 0x02,

            /// <summary>
            /// Indicates that the authentication list is an access control object.
            /// </summary>
            AccessControl = 0x04,

            /// <summary>
            /// Indicates that the authentication list is an application identifier.
            /// </summary>
            AppID = 0x08,

            /// <summary>
            /// Indicates that the security settings are determined dynamically.
            /// </summary>
            Dynamic = 0x10,

            /// <summary>
            /// Requires full security identity cloaking.
            /// </summary>
            RequireFullSIC = 0x200,

            /// <summary>
            /// Automatically impersonates the client.
            /// </summary>
            AutoImpersonate = 0x400,

            /// <summary>
            /// Disables activation authentication.
            /// </summary>
            DisableAAA = 0x1000,

            /// <summary>
            /// Disallows custom marshalling.
            /// </summary>
            NoCustomMarshal = 0x2000
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Mains the specified arguments.
        /// </summary>
        /// <param name="args">The arguments.</param>
        private static void Main(string[] args)
        {
            // Captures traces arising in this program even before tracing is properly set up.
            Common.Tracing.Sources.DefaultSources.Main.Threshold = TraceLevel.All;

            // Captures traces arising in the MetaTrace mechanism.
            Common.Tracing.Sources.DefaultSources.MetaTrace.Threshold = TraceLevel.All;

            // Before any other setup
            try
            {
                // COM allows process-wide security to be set only once and before any marshalling,
                // so this call must stay ahead of any COM or WMI use. Passing -1 lets COM choose
                // the authentication services.
                CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero,
                    RpcAuthLevel.PktPrivacy, RpcImpLevel.Impersonate, IntPtr.Zero, EoAuthnCap.StaticCloaking, IntPtr.Zero);
            }
            catch
            {
                // May not be able to set the security setting during debugging, since it needs to be set on a per application basis.
            }

            // Catch unexpected exceptions and report them to the default error log
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            MspConfigurationOptions.DefaultConsumerApiKey = "YOUR_CONSUMER_API_KEY";

            // These providers are shared by the trace managers below and by the service, so they
            // are created once, before either.
            var productBrandManager = new OffsiteServerProductBrandManager();
            var vmBackupProfileFolderProvider = new ProfileFolderProvider(productBrandManager);
            var pathTimestampProvider = new PathTimestampProvider();
            var controllerLoggerPathBuilder = new ControllerLoggerPathBuilder(pathTimestampProvider, vmBackupProfileFolderProvider);

            // Every trace source is opened here and disposed only after Run returns, so logging
            // covers the whole service lifetime.
            using (var aosTraceProvider = new Providers.TracingLogProvider.AosTraceManager(vmBackupProfileFolderProvider.LogFolderParent))
            {
                // Trace managers are disposed in reverse order of creation when the host stops.
                using (new ScopedTraceSource(aosTraceProvider.GetTraceSource(AosTraceVariety.AosRunning)))
                using (new ControllerTraceManager(controllerLoggerPathBuilder))
                using (new SliceTraceManager(pathTimestampProvider, vmBackupProfileFolderProvider))
                using (new SblTraceManager(vmBackupProfileFolderProvider))
                {
                    // The banner and system info are written before the host starts, so each run's
                    // log begins with them.
                    Tracer.Banner("Offsite Backup Server", typeof(Program));
                    Tracer.TraceSystemInfo(typeof(Program));

                    // Run blocks until the service or console host stops.
                    HostFactory.New(
                        serviceHost =>
                        {
                            // Configure Service Recovery
                            serviceHost.EnableServiceRecovery(
                                serviceRecoveryConfigurator =>
                                {
                                    // Topshelf restarts the service zero minutes after a failure.
                                    serviceRecoveryConfigurator.RestartService(0);
                                    // The failure count resets after one day, so the restart rule
                                    // keeps applying to later crashes.
                                    serviceRecoveryConfigurator.SetResetPeriod(1);
                                });

                            serviceHost.Service<ServiceControl>(serviceRuntimeConfiguration =>
                            {
                                // This logger is not passed to the service below.
                                var defaultLogger = aosTraceProvider.GetLogProvider(AosTraceVariety.AosRunning);

                                var machineName = Environment.MachineName;
                                // The version is read from the executable's file version resource,
                                // not its assembly version.
                                var applicationVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

                                var providerFactory = new ProviderFactory(aosTraceProvider, applicationVersion, new Connection.Management.OffsiteServerConnectionManager(), productBrandManager);

                                var serviceMain = new Service(providerFactory);

                                // The factory returns the same instance each time, so the service
                                // state built above is the state that Start and Stop act on.
                                serviceRuntimeConfiguration.ConstructUsing(service => serviceMain);

                                serviceRuntimeConfiguration.WhenStarted((service, hostcontrol) => service.Start(hostcontrol));
                                serviceRuntimeConfiguration.WhenStopped((service, hostcontrol) => service.Stop(hostcontrol));
                            });

                            // Display and service names come from the brand manager, so
                            // installing, starting and stopping must use the branded name.
                            serviceHost.SetDisplayName(productBrandManager.BackupAgentDisplayName);
                            serviceHost.SetServiceName(productBrandManager.BackupAgentServiceName);
                            // The service runs as LocalSystem, which the COM settings above and
                            // the certificate stores read by the endpoint factories depend on.
                            serviceHost.RunAsLocalSystem();
                        }).Run();
                }
            }
        }

        /// <summary>
        /// Custom global exception handler for all normal whole-program or per-application-domain exceptions
        /// </summary>
        /// <param name="sender">the sender of the exception</param>
        /// <param name="e">the exception event </param>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This handler must never throw itself, so any write failure is dropped.
            try
            {
                // The file is named by day of year only, so a second crash on the same day
                // overwrites the first. A relative path resolves against the current directory.
                File.WriteAllText(string.Format("OffsiteServerCrash-{0}.log", DateTime.Now.DayOfYear), e.ExceptionObject.ToString());
            }
            catch (Exception)
            {
                // Ignore :)
            }
        }

        #endregion
    }
}
