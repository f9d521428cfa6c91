/*
 * Entry point: inside a tracing context for the LaunchPad variety, it writes a banner and system
 * info, then runs the launcher form. Exceptions from Run are logged as fatal and not rethrown, so
 * the process ends without an unhandled error.
 */
using System;
using System.Windows.Forms;
using Lannoto.Common.Tracing;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Resources.Strings;

namespace Lannoto.Apps.LaunchPad
{
	internal static class Program
	{
		public const AppTraceManager.Variety ProgramType = AppTraceManager.Variety.LaunchPad;

		/// <summary>
		/// Windows Forms requires a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			using (new ProgramContext(AppTraceManager.Variety.LaunchPad))
			{
				Tracer.Banner(ProgramType.ToString(), typeof(Program), TraceLevel.Warn, "Main");
				Tracer.TraceSystemInfo(typeof(Program), "Main");
				Console.WriteLine(LauncherMessages.LoadingLannotoManagementTools);
				try
				{
					Run();
				}
				catch (Exception ex)
				{
					Tracer.Fatal("Error while running " + ProgramType.ToString(), ex, typeof(Program), "Main");
				}
			}
		}

		private static void Run()
		{
			Application.EnableVisualStyles();
			// Must be called before any window is created, which is why it comes before
			// Application.Run.
			Application.SetCompatibleTextRenderingDefault(defaultValue: false);
			Application.Run(new FrmLauncher());
		}
	}
}
