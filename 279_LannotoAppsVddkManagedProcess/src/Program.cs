/*
 * Runs one helper process. It parses the command line with Fclp, builds the brand, profile-folder,
 * log, temp-folder and VMware configuration providers, hands them to VddkManagedProcess, and
 * blocks on WaitEvent until that object signals it to close. Nested using blocks then dispose
 * everything in reverse order of creation. Parse errors and unhandled exceptions are written by
 * LogError to a crash log in a Logs folder beside the executable.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Installers;
using Lannoto.Providers.Logging;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.Vmware.VDDK;
using Fclp;

namespace Lannoto.Apps.VddkManagedProcess
{
	internal class Program
	{
		/// <summary>
		/// Starts unset; VddkManagedProcess sets it when told to close, which releases the WaitOne
		/// in InitVddkManagedProcessAndWait.
		/// </summary>
		private static readonly ManualResetEvent WaitEvent = new ManualResetEvent(false);

		static int Main(string[] args)
		{
			// Registered before parsing so that any later unhandled exception, including one
			// thrown by the VddkManagedProcess constructor, reaches the crash log.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			var (commandLineParserResult, vddkCommandLineArguments) = InitCommandLine(args);

			// The help callback in InitCommandLine has already printed the option list, so nothing
			// else runs.
			if (commandLineParserResult.HelpCalled)
			{
				return 0;
			}

			if (commandLineParserResult.HasErrors)
			{
				Console.Error.WriteLine(commandLineParserResult.ErrorText);
				Console.Error.WriteLine($"Type \"{Assembly.GetExecutingAssembly().GetName().Name} --help\" to show the command line syntax.");
				LogError(commandLineParserResult.ErrorText);
				return 1;
			}

			// Unrecognised options do not stop the run; each is echoed with two dashes for keys
			// longer than one character, so key x with no value prints Ignoring option -x and key
			// foo with value 1 prints Ignoring option --foo='1'.
			foreach (var key in commandLineParserResult.AdditionalOptionsFound)
				Console.Error.WriteLine(string.IsNullOrEmpty(key.Value) ? $"Ignoring option -{(key.Key.Length > 1 ? "-" : "")}{key.Key}" : $"Ignoring option -{(key.Key.Length > 1 ? "-" : "")}{key.Key}='{key.Value}'");

			InitVddkManagedProcessAndWait(vddkCommandLineArguments);

			return 0;
		}

		private static void InitVddkManagedProcessAndWait(VddkCommandLineArguments arguments)
		{
			IProductBrandManager productBrandManager = null;
			// VddkLogFileName is a required option, so it is set by now; a name containing this
			// executable name selects OffsiteServerProductBrandManager, and anything else selects
			// a ProductBrandManager built with an empty string.
			if (arguments.VddkLogFileName.Contains("Lannoto.Apps.VddkManagedProcess-AOS.exe"))
			{
				productBrandManager = new OffsiteServerProductBrandManager();
			}
			else
			{
				productBrandManager = new ProductBrandManager(string.Empty);
			}

			var profileFolderProvider = new ProfileFolderProvider(productBrandManager, null);

			// The log provider is created first and disposed last, so it outlives every object it
			// is handed below.
			using (var logProvider = new LogProvider(Paths.Combine(profileFolderProvider.VddkProcessLogsFolder, arguments.LogFileName)))
			using (var tempFolderProvider = new DisposableTempFolderProvider(profileFolderProvider, logProvider, "VDDK", ""))
			{
				logProvider.Trace(null, MethodInfo.GetCurrentMethod(), $"Using temp folder: {tempFolderProvider.FolderPath}");
				using (var vmwareConfigurationProvider = new VmwareConfigurationProvider(logProvider, tempFolderProvider))
				using (new VddkManagedProcess(Paths.GetFileName(Assembly.GetEntryAssembly().Location), arguments, WaitEvent, profileFolderProvider, vmwareConfigurationProvider, logProvider))
				{
					// Blocks the main thread until WaitEvent is set; leaving the block then
					// disposes VddkManagedProcess, which closes the IPC host, before the
					// configuration provider is disposed.
					WaitEvent.WaitOne();
					logProvider.Trace(null, System.Reflection.MethodInfo.GetCurrentMethod(), "Signalled to close");
				}
			}
		}

		static Tuple<ICommandLineParserResult, VddkCommandLineArguments> InitCommandLine(string[] args)
		{
			var fluentCommandLineParser = new FluentCommandLineParser<VddkCommandLineArguments>();

			// Every option marked Required here makes Parse report an error when it is absent,
			// which Main turns into exit code 1.
			fluentCommandLineParser
				.Setup(arg => arg.EndPointIdentifier)
				.As('e', "endpointidentifier")
				.Required()
				.WithDescription("the endpoint identifier");

			fluentCommandLineParser
				.Setup(arg => arg.ProcessId)
				.As('p', "processid")
				.Required()
				.WithDescription("the calling process id");

			fluentCommandLineParser
				.Setup(arg => arg.VddkLogFileName)
				.As('t', "vddklogfilename") 
				.Required()
				.WithDescription("the log file name vddk");

			fluentCommandLineParser
				.Setup(arg => arg.LogFileName)
				.As('l', "logfilename")
				.Required()
				.WithDescription("the log filename used for the process");

			fluentCommandLineParser
				.Setup(arg => arg.VddkMajor)
				.As('m', "vddkmajor")
				.Required()
				.WithDescription("the vddk major version");

			fluentCommandLineParser
				.Setup(arg => arg.VddkMinor)
				.As('n', "vddkminor")
				.Required()
				.WithDescription("the vddk minor version");

			fluentCommandLineParser
				.Setup(arg => arg.ShowHelp)
				.As('?', "help")
				.WithDescription("Show version information.");

			// When -? or --help is given, this callback prints the formatted option list and the
			// result reports HelpCalled.
			fluentCommandLineParser
				.SetupHelp("?", "help")
				.Callback(text =>
				{
					Console.WriteLine();
					Console.Write("Command line options:");
					Console.WriteLine(text);
				});

			// Arguments are evaluated left to right, so Parse(args) has run before Object is read
			// into the tuple.
			return new Tuple<ICommandLineParserResult, VddkCommandLineArguments>(fluentCommandLineParser.Parse(args), fluentCommandLineParser.Object);
		}

		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Any failure while writing the crash log is swallowed so that the handler itself
			// throws nothing further.
			try
			{
				LogError(e.ExceptionObject.ToString());
			}
			catch (Exception)
			{
				// Do nothing
			}
		}

		static void LogError(string errorText)
		{
			// The crash file is named from the entry assembly file name followed by Crash- and the
			// day of the year, for example Crash-45 on day 45, so every crash on that day of any
			// year shares one name.
			var exename = Paths.GetFileName(Assembly.GetEntryAssembly().Location);
			var errorReportingFolder = Paths.Combine(Paths.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Logs");
			FolderOp.Create(errorReportingFolder);
			TextWriter.WriteAllText(Paths.Combine(errorReportingFolder, $"{exename}Crash-{DateTime.Now.DayOfYear}.log"), errorText);
		}
	}
}
