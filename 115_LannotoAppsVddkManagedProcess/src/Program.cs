/*
 * Runs a console host that parses command-line options, sets up trace logging and a temp folder,
 * then creates a VddkManagedProcess and blocks until the shared WaitEvent is set. Main parses
 * first and stops early on help or errors. InitVddkManagedProcessAndWait then builds the folder
 * provider from the service node, wires the trace sources to a per-process log file, and disposes
 * everything in reverse order once the wait ends. Parse errors and any unhandled exception are
 * written by LogError to a crash log beside the executable.
 */
using Lannoto.Base.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Providers.Vmware.VDDK;
using Fclp;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Lannoto.Apps.VddkManagedProcess
{
    internal class Program
    {
        /// <summary>
        /// Starts unset and is shared with VddkManagedProcess, whose exit handlers and IPC service
        /// receive it; only its being set ends the wait in InitVddkManagedProcessAndWait.
        /// </summary>
        static readonly ManualResetEvent WaitEvent = new ManualResetEvent(false);

        private static int Main(string[] args)
        {
            // Registered before parsing, so a crash anywhere after this point, even during option
            // parsing, still reaches the crash log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            var results = InitCommandLine(args);
            var commandLineResult = results.Item1;
            var cliArguments = results.Item2;

            // The help callback has already printed the option list during parsing, so help exits
            // with 0 without starting anything.
            if (commandLineResult.HelpCalled)
            {
                return 0;
            }

            if (commandLineResult.HasErrors)
            {
                Console.Error.WriteLine(commandLineResult.ErrorText);
                Console.Error.WriteLine($"Type \"{Assembly.GetExecutingAssembly().GetName().Name} --help\" to show the command line syntax.");

                // Parse errors happen before the trace log exists, so they go to the crash log
                // next to the executable as well as to stderr.
                LogError(commandLineResult.ErrorText);

                return 1;
            }

            // Unknown options are reported but do not stop startup; keys longer than one character
            // get "--" and single letters get "-", e.g. key x with value 1 prints Ignoring option
            // -x='1'.
            foreach (var option in commandLineResult.AdditionalOptionsFound)
            {
                Console.Error.WriteLine(string.IsNullOrEmpty(option.Value) ? $"Ignoring option {(option.Key.Length > 1 ? "--" : "-")}{option.Key}" : $"Ignoring option {(option.Key.Length > 1 ? "--" : "-")}{option.Key}='{option.Value}'");
            }

            // Blocks until the wait event is set; an exception here leaves Main unhandled and
            // reaches the crash handler.
            InitVddkManagedProcessAndWait(cliArguments);

            return 0;
        }

        private static void InitVddkManagedProcessAndWait(VddkCommandLineArguments arguments)
        {
            IProductBrandManager productBrandManager = null;

            Console.WriteLine("Service node: " + arguments.ServiceNode);

            // The node decides which brand manager, and so which profile folders, supply the log
            // and temp folders; Invalid or an unknown value ends startup here with an exception.
            switch (arguments.ServiceNode)
            {
                case BackupAgentNodes.N1:
                case BackupAgentNodes.N2:
                    productBrandManager = new ProductBrandManager(string.Empty);
                    break;
                case BackupAgentNodes.Obs:
                    productBrandManager = new OffsiteServerProductBrandManager();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("ServiceNode", $"Service node is invalid or missing: {arguments.ServiceNode}");
            }

            var profileFolderProvider = new ProfileFolderProvider(productBrandManager, null);
            // The log file lives in the VDDK process logs folder and is named from the -l option
            // plus this process id, so parallel instances do not share a file.
            var tracer = Paths.Combine(profileFolderProvider.VddkProcessLogsFolder, GetLogFileName(arguments));
            TraceManager.SafeCreateFolder(tracer);
            // Both the main and meta trace sources feed the one text observer; the using order
            // ends the subscriptions before the observer is disposed.
            using (var logsObserver = new TextWriterObserver(tracer))
            using (DefaultSources.Main.TraceItems.Subscribe(logsObserver))
            using (DefaultSources.MetaTrace.TraceItems.Subscribe(logsObserver))
            using (var logProvider = new TraceLogProvider(DefaultSources.Main))
            {
                // Created before the try, so the finally runs only once the folder exists; it is
                // disposed after the VDDK process and configuration provider are gone.
                var disposableTempFolder = new DisposableTempFolderProvider(profileFolderProvider, logProvider, "VDDK");
                try
                {
                    Tracer.Banner("VDDK Managed Process", typeof(Program));
                    Tracer.TraceSystemInfo(typeof(Program), extraProperties =>
                    {
                        extraProperties["ServiceNode"] = arguments.ServiceNode;
                        extraProperties["TempFolder"] = disposableTempFolder.FolderPath;
                    });

                    // The nested usings dispose VddkManagedProcess, which closes IPC, before the
                    // VMware configuration provider it was built with.
                    using (var vmConfigProvider = new VmwareConfigurationProvider((IDisposableTemporaryFolderProvider)disposableTempFolder))
                    using (new VddkManagedProcess(arguments, WaitEvent, profileFolderProvider, vmConfigProvider, logProvider))
                    {
                        Tracer.Debug("Waiting for disconnect", typeof(Program));

                        // The main thread parks here; the release comes from another thread
                        // setting WaitEvent.
                        WaitEvent.WaitOne();

                        Tracer.Debug("Signaled to close", typeof(Program));
                    }

                }
                finally
                {
                    disposableTempFolder?.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns both the parse result and the bound argument object; the object comes back even
        /// when parsing reported errors, so callers must check HasErrors first.
        /// </summary>
        static Tuple<ICommandLineParserResult, VddkCommandLineArguments> InitCommandLine(string[] args)
        {
            // Invalid is left out of the help text because startup rejects it as a node.
            var possibleBackupNodes = Enum.GetValues(typeof(BackupAgentNodes)).Cast<BackupAgentNodes>().Where(n => n != BackupAgentNodes.Invalid);
            var p = new FluentCommandLineParser<VddkCommandLineArguments>();

            p.Setup(arg => arg.EndPointIdentifier)
                .As('e', "endpointidentifier")
                .Required().WithDescription("the endpoint identifier");

            p.Setup(arg => arg.ProcessId)
                .As('p', "processid")
                .Required().WithDescription("the calling process id");

            p.Setup(arg => arg.VddkLogFileName)
                .As('t', "vddklogfilename")
                .Required().WithDescription("the log file name vddk");

            p.Setup(arg => arg.LogFileName)
                .As('l', "logfilename")
                .Required().WithDescription("the log filename used for the process");

            p.Setup(arg => arg.VddkMajor)
                .As('m', "vddkmajor")
                .Required().WithDescription("the vddk major version");

            p.Setup(arg => arg.VddkMinor)
                .As('n', "vddkminor")
                .Required().WithDescription("the vddk minor version");

            p.Setup(arg => arg.ServiceNode)
                .As('s', "node")
                .Required().WithDescription("the service node (" + string.Join(" / ", possibleBackupNodes) + ")");

            p.Setup(arg => arg.ShowHelp)
                .As('?', "help")
                .WithDescription("Show version information.");

            // Registers -? and --help to print the generated option text; the same keys are also
            // bound to ShowHelp.
            p.SetupHelp("?", "help")
                .Callback(text =>
                {
                    Console.WriteLine();
                    Console.Write("Command line options:");
                    Console.WriteLine(text);
                });

            return new Tuple<ICommandLineParserResult, VddkCommandLineArguments>(p.Parse(args), p.Object);
        }

        /// <summary>
        /// Any failure while logging is swallowed, since a second exception here would only hide
        /// the first.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                LogError(e.ExceptionObject.ToString());
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Writes to a Logs folder beside the entry executable, named from its file name and the
        /// day of the year: Tool.exe on day 45 gives Tool.exeCrash-45.log, so the same day in
        /// different years maps to one file.
        /// </summary>
        private static void LogError(string errorText)
        {
            var assemblyName = Paths.GetFileName(Assembly.GetEntryAssembly().Location);
            var logPath = Paths.Combine(Paths.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Logs");
            FolderOp.Create(logPath);
            Lannoto.Base.IO.TextWriter.WriteAllText(Paths.Combine(logPath, string.Format("{0}Crash-{1}.log", assemblyName, DateTime.Now.DayOfYear)),
                errorText);
        }

        /// <summary>
        /// Keeps only the file name and extension of the -l value and inserts the process id:
        /// C:\logs\vddk.log with pid 1234 gives vddk_1234.log, and a value with no extension gives
        /// vddk_1234.
        /// </summary>
        private static string GetLogFileName(VddkCommandLineArguments arguments)
        {
            return Path.GetFileNameWithoutExtension(arguments.LogFileName) + "_" + Process.GetCurrentProcess().Id +
                   Path.GetExtension(arguments.LogFileName);
        }
    }
}
