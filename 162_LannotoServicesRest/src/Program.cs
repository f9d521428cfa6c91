/*
 * Runs the REST service either as a console process, when interactive, or under the Windows
 * service control manager. In console mode the static constructor registers ExitHandler for
 * console control signals. Main starts the service on a thread-pool thread and blocks until a
 * signal cancels globalCancel. It then stops the service and sets stopped, which lets the blocked
 * ExitHandler return.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Lannoto.Common.Tracing;
using System.ServiceProcess;

namespace Lannoto.Services.Rest
{
	static class Program
	{
		private enum CtrlType
		{
			CTRL_C_EVENT = 0,
			CTRL_BREAK_EVENT = 1,
			CTRL_CLOSE_EVENT = 2,
			CTRL_LOGOFF_EVENT = 5,
			CTRL_SHUTDOWN_EVENT = 6
		}

		private delegate bool EventHandler(CtrlType sig);
		/// <summary>
		/// Held in a static field so the delegate passed to native code stays reachable for the
		/// process lifetime.
		/// </summary>
		private static EventHandler _handler;
		private static readonly CancellationTokenSource globalCancel = new CancellationTokenSource();
		private static readonly ManualResetEvent stopped = new ManualResetEvent(false);

		[DllImport("Kernel32")]
		private static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);

		private static bool ExitHandler(CtrlType type)
		{
			globalCancel.Cancel();
			// Waits for Main to stop the service, since the process ends once a close, logoff or
			// shutdown handler returns; returning true marks the signal as handled.
			stopped.WaitOne();
			return true;
		}

		static Program()
		{
			if (Environment.UserInteractive)
			{
				_handler += new EventHandler(ExitHandler);
				SetConsoleCtrlHandler(_handler, true);
			}
		}

		static void Main()
		{
			Service serv = new Service();
			if (Environment.UserInteractive)
			{
				Action asyncServ = () => serv.Start(new string[0]);
				asyncServ.BeginInvoke(EndCallback, asyncServ);
				Console.WriteLine("Press CTRL + C to terminate the Vellarel REST server");

				while (!globalCancel.Token.WaitHandle.WaitOne()) ;
				Console.WriteLine("Terminating...");
				serv.Stop();
				stopped.Set();

			}
			else
			{
				// Under the service manager no console handler is registered, since the static
				// constructor checks the same flag.
				ServiceBase.Run(new Service());
			}
		}

		private static void EndCallback(IAsyncResult ar)
		{
			((Action)ar.AsyncState).EndInvoke(ar);
		}
	}
}
