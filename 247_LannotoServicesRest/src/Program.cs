namespace Lannoto.Services.Rest
{
    using System;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Threading;

    /// <summary>
    /// Entry point that runs the same Service either under the service control manager or in a
    /// console window, choosing by Environment.UserInteractive.
    /// </summary>
    static class Program
    {
        #region WindowsService

        private enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6,
        };

        private delegate bool EventHandler(CtrlType sig);

        /// <summary>
        /// Kept in a static field so the delegate passed to native code stays reachable and is not
        /// collected while the console handler is registered.
        /// </summary>
        private static EventHandler _handler;

        [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
        private static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);

        static readonly CancellationTokenSource globalCancel = new CancellationTokenSource();

        static readonly ManualResetEvent stopped = new ManualResetEvent(false);

        /// <summary>
        /// Signals Main to stop the service and waits until it has, since the process ends once a
        /// close, logoff or shutdown handler returns; returning true marks the event as handled.
        /// </summary>
        private static bool ExitHandler(CtrlType type)
        {
            globalCancel.Cancel();
            stopped.WaitOne();
            return true;
        }

        /// <summary>
        /// The console control handler is registered only when interactive, since a service has no
        /// console to receive Ctrl+C.
        /// </summary>
        static Program()
        {
            if (Environment.UserInteractive)
            {
                _handler += new EventHandler(ExitHandler);

                SetConsoleCtrlHandler(_handler, true);
            }
        }

        /// <summary>
        /// Runs in the console when interactive, otherwise as a Windows service.
        /// </summary>
        static void Main()
        {
            Service service = new Service();

            if (Environment.UserInteractive)
            {
                // Start runs on a thread-pool thread so the console thread can wait for
                // cancellation.
                Action action = () =>
                {
                    service.Start(new string[] { } );
                };

                action.BeginInvoke(EndCallback, action);

                Console.WriteLine("Press CTRL + C to terminate the Lannoto REST server");
                
                while (!globalCancel.Token.WaitHandle.WaitOne()) ;

                Console.WriteLine("Terminating...");

                service.Stop();
                stopped.Set();
            }
            else
            {
                // A second Service instance is created here; the one built above is unused in this
                // branch.
                ServiceBase.Run(new Service());
            }
        }
        #endregion

        /// <summary>
        /// Callback for the asynchronous start action. Completes the call after the action stops.
        /// </summary>
        static void EndCallback(IAsyncResult ar)
        {
            ((Action)ar.AsyncState).EndInvoke(ar);
        }
    }
}
