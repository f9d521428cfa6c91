using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace Lannoto.Services.Dedup
{
    public class Program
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

        [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
        private static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);

        private static EventHandler _handler;

        private static readonly CancellationTokenSource globalCancel;

        private static readonly ManualResetEvent stopped = new ManualResetEvent(false);

        /// <summary>
        /// Runs on a thread the console creates; returning true marks the signal handled, so the
        /// process is not ended before Main calls Stop.
        /// </summary>
        private static bool ExitHandler(CtrlType type)
        {
            globalCancel.Cancel();
            //Stay alive waiting for the main loop to die
            stopped.WaitOne();
            return true;
        }

        static Program()
        {
            globalCancel = new CancellationTokenSource();
            //Set up the exit hook so that we can cleanly stop
            if (Environment.UserInteractive)
            {
                // Kept in a static field so the delegate passed to native code is not collected
                // while the handler is registered.
                _handler += new EventHandler(ExitHandler);
                SetConsoleCtrlHandler(_handler, true);
            }
        }

        private static void Main()
        {
            Service s = new Service();
            if (Environment.UserInteractive)
            {
                //Okay to use async here as there is no need to explicitly wait for it to finish - it will run until it's done.
                Action action = s.Start;
                // Start runs on a pool thread so this thread is free to wait for the cancel
                // signal.
                action.BeginInvoke(EndCallback, action);
                Console.WriteLine("Press CTRL + C to terminate the server");
                // WaitOne with no timeout blocks until ExitHandler cancels the token.
                while (!globalCancel.Token.WaitHandle.WaitOne())
                {
                }
                Console.WriteLine("Terminating...");
                s.Stop();
                stopped.Set();
            }
            else
            {
                // A separate Service is created here; the one built above is used only in
                // interactive mode.
                ServiceBase.Run(new ServiceBase[] { new Service() });
            }

        }

        private static void EndCallback(IAsyncResult ar)
        {
            Action a = (Action)ar.AsyncState;
            // EndInvoke completes the call and rethrows any exception Start raised, on the pool
            // thread.
            a.EndInvoke(ar);
        }
    }


}
