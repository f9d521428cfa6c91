/*
 * Runs the offsite server as a Windows service through Topshelf. Main first sets process-wide COM
 * security and registers a last-chance crash logger. It then configures Topshelf: restart on
 * failure, a Service object built with its logger, provider factory and communication security
 * provider, start and stop forwarded to that object, names taken from the product brand manager,
 * and the LocalSystem account. Run blocks until the service host exits.
 */
using Lannoto.Contracts.Interfaces.AngelFire;
using Lannoto.Contracts.Interfaces.AngelFire.Exceptions;
using Lannoto.Contracts.Interfaces.Backup.Builders;
using Lannoto.Contracts.Interfaces.Backup.Providers;
using Lannoto.Contracts.Interfaces.BackupAgents;
using Lannoto.Contracts.Interfaces.BackupAgents.BackupAgentOverrides;
using Lannoto.Contracts.Interfaces.BackupAgents.Bootstrapper;
using Lannoto.Contracts.Interfaces.BackupAgents.Managers;
using Lannoto.Contracts.Interfaces.BackupAgents.Services;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.Backup;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.Config;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.FileSystemBrowser;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.Logging;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.Network;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.Notifications;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.Offsite;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.Pipe;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.ProviderSettings;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.Security;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.SharedRemotableObject;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.UI;
using Lannoto.Contracts.Interfaces.Commands.CommandProviders.USB;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Exceptions;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Mss;
using Lannoto.Contracts.Interfaces.NetShareProvider;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.Replication.Builders;
using Lannoto.Contracts.Interfaces.Repositories;
using Lannoto.Contracts.Interfaces.Restore;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Services;
using Lannoto.Contracts.Interfaces.Upgrade;
using Lannoto.Contracts.Interfaces.Utilities.Data;
using Lannoto.Contracts.Models;
using Lannoto.Contracts.OffsiteServer.Data.BackupAgents;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Repositories;
using Lannoto.Contracts.WCF;
using Lannoto.Contracts.WCF.Builders;
using Lannoto.Contracts.WCF.Interfaces;
using Lannoto.Resources.Strings;
using Lannoto.Services.OffsiteServer;
using Lannoto.Services.OffsiteServer.Library;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Lannoto.Contracts.OffsiteServer.Data.ApplicationImpersonation;
using Lannoto.Contracts.OffsiteServer.Data.IscsiTarget;
using Topshelf;
using Lannoto.Providers.Logging;
using Lannoto.Providers.Security;
using Lannoto.Connection.Management;
using Lannoto.Providers.PathBuilders;

namespace Lannoto.Services.OffsiteServer
{
    class Program
    {
        /// <summary>
        /// The parameters are passed unchanged to ole32, so the enum values below must keep their
        /// declared numbers.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoInitializeSecurity(IntPtr pVoid, int cAuthSvc,
            IntPtr asAuthSvc, IntPtr pReserved1, RpcAuthLevel level,
            RpcImpLevel impers, IntPtr pAuthList, EoAuthnCap dwCapabilities, IntPtr pReserved3);

        /// <summary>
        /// Authentication levels, ordered from weakest to strongest; PktPrivacy at 6 is the one
        /// Main requests.
        /// </summary>
        public enum RpcAuthLevel
        {
            Default = 0,
            None = 1,
            Connect = 2,
            Call = 3,
            Pkt = 4,
            PktIntegrity = 5,
            PktPrivacy = 6,
        }

        public enum RpcImpLevel
        {
            Default = 0,
            Anonymous = 1,
            Identify = 2,
            Impersonate = 3,
            Delegate = 4,
        }

        /// <summary>
        /// Flag values that can be combined bitwise; Main passes only StaticCloaking.
        /// </summary>
        public enum EoAuthnCap
        {
            None = 0x00,
            MutualAuth = 0x01,
            StaticCloaking = 0x20,
            DynamicCloaking = 0x40,
            AnyAuthority = 0x80,
            MakeFullSIC = 0x100,
            Default = 0x800,
            SecureRefs = 0x02,
            AccessControl = 0x04,
            AppID = 0x08,
            Dynamic = 0x10,
            RequireFullSIC = 0x200,
            AutoImpersonate = 0x400,
            NoCustomMarshal = 0x2000,
            DisableAAA = 0x1000,
        }

        static void Main(string[] args)
        {
            try
            {
                // COM security has to be set before the process makes other COM calls, which is
                // why this runs first in Main. The returned HRESULT is not checked and any
                // exception is swallowed, so startup continues whether or not the call took
                // effect.
                CoInitializeSecurity(
                    IntPtr.Zero,
                    -1,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    RpcAuthLevel.PktPrivacy,
                    RpcImpLevel.Impersonate,
                    IntPtr.Zero,
                    EoAuthnCap.StaticCloaking,
                    IntPtr.Zero
                    );
            }
            catch
            {
                // Ignore
            }

            // This is registered before Topshelf builds anything, so exceptions thrown while the
            // service objects are constructed are also written to the crash file.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            HostFactory.New(serviceHost =>
            {
                serviceHost.EnableServiceRecovery(serviceRecoveryConfigurator =>
                {
                    // In Topshelf units, the service is restarted with a delay of 0 minutes, and
                    // the failure count resets after 1 day.
                    serviceRecoveryConfigurator.RestartService(0);
                    serviceRecoveryConfigurator.SetResetPeriod(1);
                });

                IProductBrandManager productBrandManager = new OffsiteServerProductBrandManager();

                serviceHost.Service<ServiceControl>(serviceRuntimeConfiguration =>
                {
                    // The profile folder provider also supplies the log location, so logs land in
                    // AosFolderParent under Logs\UserInterfaceService.log.
                    var profileFolderProvider = new ProfileFolderProvider(productBrandManager, null, null);
                    var logProvider = new LogProvider(Path.Combine(profileFolderProvider.AosFolderParent, $@"Logs\UserInterfaceService.log"));
                    var communicationSecurityProvider = new CommunicationSecurityProvider(logProvider);

                    var machineName = Environment.MachineName;
                    // The file version of the running executable goes into ProviderFactory
                    // together with the machine name.
                    var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
                    Service serviceMain = new Service(logProvider,
                                                      new ProviderFactory(machineName, version, new LogProviderFactory(),
                                                      new ControllerLoggerPathBuilder(new PathTimestampProvider(), profileFolderProvider),
                                                      new OffsiteServerConnectionManager(), productBrandManager),
                                                      communicationSecurityProvider);

                    // The Service is built once, inside this configurator, and ConstructUsing
                    // hands back that same instance, so start and stop act on the object holding
                    // the logger created above.
                    serviceRuntimeConfiguration.ConstructUsing(
                        service => serviceMain);
                    serviceRuntimeConfiguration.WhenStarted(
                        (service, hostcontrol) => service.Start(hostcontrol));
                    serviceRuntimeConfiguration.WhenStopped(
                        (service, hostcontrol) => service.Stop(hostcontrol));
                });

                serviceHost.SetDisplayName(productBrandManager.BackupAgentDisplayName);
                serviceHost.SetServiceName(productBrandManager.BackupAgentServiceName);
                // The service runs under the LocalSystem account, and that account's rights apply
                // to the COM security set earlier.
                serviceHost.RunAsLocalSystem();
            }).Run();
        }

        /// <summary>
        /// This is the last-chance handler: it records the exception text, and any failure while
        /// writing the file is ignored so that the handler itself cannot throw.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // The relative file name is resolved against the current directory. WriteAllText
                // overwrites, so for day 32 of the year a second crash replaces
                // OffsiteServerCrash-32.log, including one on day 32 of a later year.
                File.WriteAllText($@"OffsiteServerCrash-{DateTime.Now.DayOfYear}.log", e.ExceptionObject.ToString());
            }
            catch (Exception)
            {
            }
        }
    }
}
