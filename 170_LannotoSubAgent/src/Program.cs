/*
 * Sets process-wide COM security, then runs the Service either as a console process or under the
 * Windows service control manager. When started interactively, Start runs asynchronously while the
 * console waits for a key, after which Stop is called. Otherwise the service is handed to
 * ServiceBase.Run.
 */
using System;
using System.Runtime.InteropServices;
// ReSharper disable InconsistentNaming
// ReSharper disable UnusedParameter.Local
// ReSharper disable InvertIf

namespace Lannoto.SubAgent
{
    using System.ServiceProcess;

	static class Program
	{
        #region Enums

        /// <summary>
        /// Values go straight to CoInitializeSecurity, so the numbers must match the native
        /// authentication level constants.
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

        public enum RpcImpLevel
        {
            Default = 0,
            Anonymous = 1,
            Identify = 2,
            Impersonate = 3,
            Delegate = 4
        }

        /// <summary>
        /// Flag values that can be combined bitwise for the capabilities argument; only
        /// StaticCloaking is used here.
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
            DisableAAA = 0x1000
        }

        #endregion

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

        static void Main()
		{
			// CoInitializeSecurity only takes effect if it is called before the process does any
			// COM marshalling, hence it comes first in Main. Its HRESULT is ignored, and any
			// exception from the native call is swallowed, so startup continues either way.
			try
			{
				//Be careful with this
			    CoInitializeSecurity(IntPtr.Zero,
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

		    var service = new Service();

		    // UserInteractive is true when the process is launched from a console or debugger and
		    // false under the service control manager.
		    if (Environment.UserInteractive)
		    {
		        Action startAction = service.Start;
                // BeginInvoke runs Start on a thread-pool thread so the console can wait for a key
                // while the service starts. The delegate itself is passed as the state object.
                startAction.BeginInvoke(StartCallback, startAction);
		        Console.WriteLine("Press any key to terminate the server");
		        Console.ReadKey();

		        service.Stop();
		    }
		    else
		    {
                ServiceBase[] servicesToRun = new ServiceBase[] { new Service() };
                // ServiceBase.Run blocks until the service control manager stops the service.
                ServiceBase.Run(servicesToRun);                
            }
        }

        /// <summary>
        /// Completion callback for the asynchronous Start. It receives the delegate as AsyncState
        /// but does nothing with it.
        /// </summary>
        private static void StartCallback(IAsyncResult ar)
        {
            //not much we can do
        }

        private static void InstallCbtDriverCallback(IAsyncResult ar)
        {
            //not much we can do
        }
	}
}
