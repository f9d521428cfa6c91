/*
 * Process entry point that sets process-wide COM security and then runs the agent either from a
 * console or under the Windows service control manager. When started interactively, Service.Start
 * runs on a thread-pool thread through the delegate's BeginInvoke while the main thread waits for
 * a key and then stops the service. Otherwise a new Service instance is handed to ServiceBase.Run.
 * The Service created before the branch is used only in the interactive path.
 */
namespace Lannoto.Agent
{
    using System;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;

    /// <summary>
    /// Provides a standard application this application has to run as
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Capability flags passed as dwCapabilities to CoInitializeSecurity, whose values follow
        /// the COM authentication capability constants.
        /// </summary>
        [Flags]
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
            DisableAAA = 0x1000
        }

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

        public enum RpcImpLevel
        {
            Default = 0,
            Anonymous = 1,
            Identify = 2,
            Impersonate = 3,
            Delegate = 4
        }

        /// <summary>
        /// Signature for the COM call that sets default security for the whole process; Main calls
        /// it first, before the service starts.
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
            IntPtr pReserved3
        );

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            try
            {
                // Passing -1 for cAuthSvc lets COM choose the authentication services, PktPrivacy
                // asks for encrypted call data, and Impersonate lets servers impersonate this
                // process; the HRESULT is discarded and startup continues even if the call throws.
                CoInitializeSecurity(
                    IntPtr.Zero,
                    -1,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    RpcAuthnLevel.PktPrivacy,
                    RpcImpLevel.Impersonate,
                    IntPtr.Zero,
                    EoAuthnCap.StaticCloaking,
                    IntPtr.Zero
                );
            }
            catch
            {
            }
            
            Service service = new Service(); 
            
            // True when launched from a console or debugger, false when started by the service
            // control manager.
            if (Environment.UserInteractive)
            {
                // debug mode
                Action baseAction = service.Start;
                // BeginInvoke returns at once, so the console prompt appears while Start is still
                // running; the callback does nothing.
                baseAction.BeginInvoke(StartCallback, baseAction);

                Console.WriteLine("Press any key to terminate the server");
                Console.ReadKey();
                // ServiceBase.Stop runs OnStop, which disables log rotation and closes the host if
                // Start has assigned them.
                service.Stop();
            }
            else
            {
                // service mode
                ServiceBase[] servicesToRun = new ServiceBase[] { new Service() };
                // Blocks until the service stops; the control manager then calls OnStart on this
                // new instance.
                ServiceBase.Run(servicesToRun);
            }
        }
        
        /// <summary>
        /// Start Callback method
        /// </summary>
        /// <param name="ar">Async results</param>
        private static void StartCallback(IAsyncResult ar)
        {
        }
    }
}
