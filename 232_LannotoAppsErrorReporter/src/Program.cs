/*
 * Starts the error reporter by opening a ProgramContext for the ErrorReporter variety, tracing a
 * banner and system information, then running the troubleshooter form until it closes.
 */
using System;
using System.Windows.Forms;
using Lannoto.Common.Tracing;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.TracingLogProvider;

namespace Lannoto.Apps.ErrorReporter
{
    static class Program
    {
       public const AppTraceManager.Variety ProgramType = AppTraceManager.Variety.ErrorReporter;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The form runs inside this using block, so the context stays alive for the whole
            // session and is disposed after the form closes.
            using (var context = new ProgramContext(ProgramType))
            {
                Tracer.Banner($"{ProgramType}", typeof(Program),TraceLevel.Info, "Main");
                Tracer.TraceSystemInfo(typeof(Program), "Main");
                // Only an exact "auto" in any case forces sending, so "AUTO" counts and "auto2" or
                // no argument gives false.
                var bForceSendReport = args.Length > 0? string.Equals(args[0], "auto", StringComparison.OrdinalIgnoreCase):false;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new frmTroubleShooter(context, bForceSendReport));
            }
        }

    }

    
}
