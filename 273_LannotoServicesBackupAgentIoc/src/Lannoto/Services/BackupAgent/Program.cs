/*
 * Hosts the backup agent as a Windows service through Topshelf. Main requires at least two
 * arguments, then sets process-wide COM security, registers a crash logger and lowers the process
 * priority before it builds the host. The "n" command-line option fixes the service name in the
 * static BackupAgentStartupHelper, and the service factory passes that name to
 * BackupAgentServiceControl. Topshelf's start and stop events are forwarded to that control, and
 * the host restarts the service on failure and runs it as LocalSystem.
 */
using Lannoto.Services.BackupAgent.Interface.Helpers;
using Lannoto.Services.BackupAgent.Startup;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Topshelf;
using Topshelf.HostConfigurators;
using Topshelf.Runtime;

namespace Lannoto.Services.BackupAgent
{
    class Program
    {

        /// <summary>
        /// P/Invoke to the COM runtime's process-wide security setup; it returns an HRESULT, which
        /// Main ignores.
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
        /// The numeric values of these three enums match the native constants the call expects, so
        /// they must stay exactly as listed.
        /// </summary>
        public enum RpcAuthnLevel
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
        /// These are bit flags and can be combined with bitwise OR; Main passes only
        /// StaticCloaking.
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
            SecureRefs = 0x002,
            AccessControl = 0x004,
            AppID = 0x008,
            Dynamic = 0x010,
            RequireFullSIC = 0x200,
            AutoImpersonate = 0x400,
            NoCustomMarshal = 0x2000,
            DisableAAA = 0x1000,
        }

        static void Main(string[] args)
        {
            // Only the number of arguments is checked here; Topshelf parses the values below.
            if (args.Length < 2)
            {
                throw new Exception("Vellarel Backup Agent Command Line Arguments not specified.");
            }

            try
            {
                // A cAuthSvc of -1 lets COM choose the authentication services. The call asks for
                // encrypted packet privacy, lets servers impersonate the caller and uses static
                // cloaking. It is the first step in Main because the settings apply to the whole
                // process, and any exception is swallowed so startup continues.
                CoInitializeSecurity(
                    IntPtr.Zero,
                    -1,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    RpcAuthnLevel.PktPrivacy,
                    RpcImpLevel.Impersonate,
                    IntPtr.Zero,
                    EoAuthnCap.StaticCloaking,
                    IntPtr.Zero);
            }
            catch
            {

            }

            // Registered before the host runs, so unhandled exceptions from any thread are written
            // to a crash log, including the startup thread of BackupAgentServiceControl.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
            HostFactory.New(hane =>
            {
                hane.AddCommandLineDefinition("n", arg =>
                {
                    // Parsing as uint and reformatting normalizes the value, so "007" becomes "7".
                    // A negative or non-numeric value throws.
                    if (!uint.TryParse(arg, out var n))
                    {
                        throw new ArgumentException("Invalid value: " + arg, "n");
                    }
                    string serviceName = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // The first value is stored in the shared static. A repeat with the same
                    // normalized value is accepted, but a different one throws: "7" followed by
                    // "8" fails.
                    if (BackupAgentStartupHelper.BackupAgentServiceName == null)
                    {
                        BackupAgentStartupHelper.BackupAgentServiceName = serviceName;
                    }
                    else if (BackupAgentStartupHelper.BackupAgentServiceName != serviceName)
                    {
                        throw new InvalidOperationException("Different service names specified: '" + BackupAgentStartupHelper.BackupAgentServiceName + "' and '" + serviceName + "'.");
                    }
                });
                // Applies the command line here, so the "n" callback has run before the service
                // factory reads BackupAgentServiceName.
                hane.ApplyCommandLine();
                hane.Service<ServiceControl>(hand =>
                {
                    hand.ConstructUsing((HostSettings schedulerService) => new BackupAgentServiceControl(BackupAgentStartupHelper.BackupAgentServiceName));
                    hand.WhenStarted((schedulerService, hostcontrol) => schedulerService.Start(hostcontrol));
                    hand.WhenStopped((schedulerService, hostcontrol) => schedulerService.Stop(hostcontrol));
                });
                hane.EnableServiceRecovery(delegate (ServiceRecoveryConfigurator serviceRecoveryConfigurator)
                {
                    // After a failure Topshelf restarts the service with no delay, and the failure
                    // count is reset after one day.
                    serviceRecoveryConfigurator.RestartService(0);
                    serviceRecoveryConfigurator.SetResetPeriod(1);
                });
                hane.StartAutomatically();
                hane.SetDisplayName(((int)BackupAgentStartupHelper.ServiceNode).ToString());
                hane.SetServiceName(BackupAgentStartupHelper.Configuration.InstalledServiceName);
                hane.RunAsLocalSystem();
            }).Run();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // Writes one file per day of the year in the current directory; day 45 gives
                // BackupAgentCrash-45.log. A later crash on the same day overwrites the earlier
                // text.
                System.IO.File.WriteAllText(string.Format("BackupAgentCrash-{0}.log", DateTime.Now.DayOfYear), e.ExceptionObject.ToString());
            }
            catch (Exception)
            {
                //Do nothing. Just prevent crashing if writing to file fails for some reason
            }
        }
    }
}
