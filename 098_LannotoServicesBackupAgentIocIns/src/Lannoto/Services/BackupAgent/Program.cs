/*
 * Entry point of the backup agent Windows service, hosted with Topshelf. Main checks the argument
 * count, sets process-wide COM security, hooks a crash logger and lowers process priority, then
 * builds the host. The sn option stores the service name, which
 * LoadServiceConfigurationForTopshelf uses to pick this instance's entry from the JSON file next
 * to the executable. That entry supplies the display and installed service names, while start and
 * stop are delegated to BackupAgentServiceControl.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Lannoto.Constants.BackupAgent;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Services.BackupAgent.Ioc.Helpers;
using Topshelf;

namespace Lannoto.Services.BackupAgent
{
    internal class Program
    {
        /// <summary>
        /// Values match the Win32 RPC authentication level constants taken by CoInitializeSecurity;
        /// PktPrivacy requests authenticated, encrypted calls.
        /// </summary>
        public enum RpcAuthnLevel
        {
            Default = 0,
            None = 1,
            Connect = 2,
            Call = 3,
            Pkt = 4,
            PktIntegrity = 5,
            PktPrivacy = 6
        }

        /// <summary>
        /// Values match the Win32 RPC impersonation level constants.
        /// </summary>
        public enum RpcImpLevel
        {
            Default = 0,
            Anonymous = 1,
            Identify = 2,
            Impersonate = 3,
            Delegate = 4
        }

        /// <summary>
        /// Each value is a distinct bit, matching the native COM authentication capability flags.
        /// </summary>
        public enum EoAuthnCap
        {
            None = 0,
            MutualAuth = 0x1,
            StaticCloaking = 0x20,
            DynamicCloaking = 0x40,
            AnyAuthority = 0x80,
            MakeFullSIC = 0x100,
            Default = 0x800,
            SecureRefs = 0x2,
            AccessControl = 0x4,
            AppID = 0x8,
            Dynamic = 0x10,
            RequireFullSIC = 0x200,
            AutoImpersonate = 0x400,
            NoCustomMarshal = 0x2000,
            DisableAAA = 0x1000
        }

        /// <summary>
        /// P/Invoke to COM's process-wide security setup; passing -1 for cAuthSvc lets COM choose
        /// the authentication services itself.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoInitializeSecurity(
            IntPtr pVoid,
            int cAuthSvc,
            IntPtr asAuthSvc,
            IntPtr pReserved1,
            RpcAuthnLevel level,
            RpcImpLevel impers,
            IntPtr pAuthList,
            EoAuthnCap dwCapabilities,
            IntPtr pReserved3);

        /// <summary>
        /// Reads the configuration file beside the executing assembly as a JSON list and returns
        /// the first entry whose ServiceName matches the sn value, ignoring case, so an sn of
        /// backupagent1 matches BackupAgent1; it returns null when nothing matches.
        /// </summary>
        private static BackupAgentStartupConfiguration LoadServiceConfigurationForTopshelf()
        {
            var executingLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (executingLocation == null)
            {
                throw new ArgumentNullException("executingLocation");
            }
            var fileContent = File.ReadAllText(Path.Combine(executingLocation, BackupAgentSettings.ConfigurationFileName));
            return JsonConvert.DeserializeObject<System.Collections.Generic.List<BackupAgentStartupConfiguration>>(fileContent)
                .FirstOrDefault(x => x.ServiceName.Equals(BackupAgentStartupHelper.BackupAgentServiceName, StringComparison.OrdinalIgnoreCase));
        }

        

        private static void Main(string[] args)
        {
            // At least two command-line arguments are required; with fewer, the process throws
            // before any security, logging or host setup.
            if (args.Length < 2)
            {
                throw new Exception("Lannoto Backup Agent Command Line Arguments not specified.");
            }
            try
            {
                // The returned HRESULT is not examined, so only exceptions thrown by the interop
                // call itself reach the catch below.
                CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, RpcAuthnLevel.PktPrivacy, RpcImpLevel.Impersonate, IntPtr.Zero, EoAuthnCap.StaticCloaking, IntPtr.Zero);
            }
            catch
            {
                // This potentially can fail. For us it is not a problem if this fails. The goal is for it to succeed though.
            }

            // Registered before the host is built, so exceptions escaping the startup thread in
            // BackupAgentServiceControl are also written to the crash log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Set service process priority to below normal
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

            var host = HostFactory.New(serviceHost =>
            {
                serviceHost.AddCommandLineDefinition("sn", sn =>
                {
                    if (string.IsNullOrWhiteSpace(sn))
                    {
                        throw new Exception("Lannoto Backup Agent Command Line Arguments not specified.");
                    }
                    BackupAgentStartupHelper.BackupAgentServiceName = sn;
                });
                // ApplyCommandLine runs the sn handler above, so BackupAgentServiceName is set
                // before LoadServiceConfigurationForTopshelf filters on it below.
                serviceHost.ApplyCommandLine();
                
                serviceHost.Service<ServiceControl>(serviceRuntimeConfiguration =>
                {
                    serviceRuntimeConfiguration.ConstructUsing(schedulerService => new Startup.BackupAgentServiceControl());
                    serviceRuntimeConfiguration.WhenStarted((schedulerService, hostcontrol) => schedulerService.Start(hostcontrol));
                    serviceRuntimeConfiguration.WhenStopped((schedulerService, hostcontrol) => schedulerService.Stop(hostcontrol));
                });
                serviceHost.EnableServiceRecovery(serviceRecoveryConfigurator =>
                {
                    // Topshelf recovery: restart after a zero-minute delay following a failure,
                    // and reset the failure count after one day.
                    serviceRecoveryConfigurator.RestartService(0);
                    serviceRecoveryConfigurator.SetResetPeriod(1);
                });

                var config = LoadServiceConfigurationForTopshelf();
                serviceHost.StartAutomatically();
                serviceHost.SetDisplayName(config.ServiceName);
                serviceHost.SetServiceName(config.InstalledServiceName);
                serviceHost.RunAsLocalSystem();
            });
            host.Run();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // The path is relative, so the file lands in the current working directory. The
                // name carries only the day of the year, so 1 February gives
                // BackupAgentCrash-32.log and a second crash that day overwrites the first. Write
                // errors are swallowed so the handler cannot throw.
                File.WriteAllText($"BackupAgentCrash-{DateTime.Now.DayOfYear}.log", e.ExceptionObject.ToString());
            }
            catch (Exception) {}
        }
    }
}
