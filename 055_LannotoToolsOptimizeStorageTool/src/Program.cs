/*
 * Entry point for a storage optimization tool. Main parses the command line into
 * CommandLineOptions, handles help, version and syntax errors, then opens a trace logger and calls
 * Run. Run logs environment details, builds an OptimizeAosClass from the parsed location, realm
 * and timeout, and runs its Runner on a thread that it joins. The static fields carry the logger
 * and the OptimizeAosClass instance from Run back to Main, so Run must return before Main reads
 * the stored Error. Whenever the try block is entered, the finally block waits for a key press
 * before the exit code is returned.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Security.Principal;
using Lannoto.Base.IO;
using Lannoto.Providers.History.Errors;
using Lannoto.Providers.History.Jobs;
using Lannoto.Providers.Logging;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Data.Config;
using Lannoto.Base;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using Lannoto.Providers.Controllers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Providers.Callbacks;
using Lannoto.Providers.OffsiteServer.Config;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.OffsiteServer.Interfaces.Helpers;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.Runtime.Remoting;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.PathBuilders;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Fclp;

namespace Lannoto.Tools.OptimizeStorageTool
{
	public class Program
    {
        /// <summary>
        /// Main sets this to BlankLogProvider before its try block and replaces it with a file
        /// logger when a trace path is given. Run and the catch block both write through it.
        /// </summary>
        private static ILogProvider _logger = null;
        /// <summary>
        /// Only Run assigns this. Main reads its Error after Run has joined the worker thread.
        /// </summary>
        private static OptimizeAosClass _optimizeAosClass = null;
        private static Thread _programThread= null;

        private static void ShowVersionInfo()
        {
            Assembly exeAssembly = Assembly.GetExecutingAssembly();
            Console.WriteLine(exeAssembly.GetName().Name + " v" + exeAssembly.GetName().Version);
            Assembly dllAssembly = Assembly.GetAssembly(typeof(RepositoryProvider));
            Console.WriteLine(dllAssembly.GetName().Name + " v" + dllAssembly.GetName().Version);
            if (!string.IsNullOrEmpty(exeAssembly.Location))
            {
                Console.WriteLine(FileVersionInfo.GetVersionInfo(exeAssembly.Location).LegalCopyright);
            }
        }

        /// <summary>
        /// Writes one trace line per environment fact so a log file records where and how the tool
        /// ran.
        /// </summary>
        private static void LogGeneralInfo(ILogProvider logger)
        {
            DateTime nowUTC = DateTime.UtcNow;
            DateTime nowLocal = nowUTC.ToLocalTime();
            TimeZone tz = TimeZone.CurrentTimeZone;
            logger.Trace(null, MethodInfo.GetCurrentMethod(), Assembly.GetExecutingAssembly().FullName);
            logger.Trace(null, MethodInfo.GetCurrentMethod(), Assembly.GetAssembly(typeof(RepositoryProvider)).FullName);
            // The K specifier writes "Z" for this UTC value but an offset such as "+02:00" for the
            // local value on the next line.
            logger.Trace(null, MethodInfo.GetCurrentMethod(), $"UTC time:          {nowUTC:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}");
            logger.Trace(null, MethodInfo.GetCurrentMethod(), $"Local time:        {nowLocal:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}");
            // Picks the daylight or standard zone name depending on whether daylight saving is in
            // effect at the current local time.
            logger.Trace(null, MethodInfo.GetCurrentMethod(), "Timezone:          " + (tz.IsDaylightSavingTime(nowLocal) ? tz.DaylightName : tz.StandardName));
            logger.Trace(null, MethodInfo.GetCurrentMethod(), "Current directory: " + AppDomain.CurrentDomain.BaseDirectory);
            logger.Trace(null, MethodInfo.GetCurrentMethod(), "Command line:      " + Environment.CommandLine);
            logger.Trace(null, MethodInfo.GetCurrentMethod(), "Machine:           " + Environment.MachineName);
            logger.Trace(null, MethodInfo.GetCurrentMethod(), "OS Version:        " + Environment.OSVersion);
            logger.Trace(null, MethodInfo.GetCurrentMethod(), "User Domain Name:  " + Environment.UserDomainName);
            logger.Trace(null, MethodInfo.GetCurrentMethod(), "User Name:         " + Environment.UserName);
            logger.Trace(null, MethodInfo.GetCurrentMethod(), "CLR Version:       " + Environment.Version);
        }
        /// <summary>
        /// Main entry point for the LannotoOffsiteTool
        /// </summary>
        /// <param name="args">Command line arguments</param>
        /// <returns>int</returns>
		public static int Main(string[] args)
        {
            // Each Setup binds one switch, by its short and long names, to a CommandLineOptions
            // property. Only the location switch is required.
            var fclp = new FluentCommandLineParser<CommandLineOptions>();

            fclp.Setup(arg => arg.BaseFolder)
                .As('l', "location")
                .Required()
                .WithDescription("The path of the backup location");

            // Built once at startup, so a tool named Tool gets a default of Tool_ followed by
            // today's UTC date as yyyy-MM-dd and ".log". The name is relative and is resolved
            // later against the current directory.
            string defaultLogFileName = $"{Assembly.GetExecutingAssembly().GetName().Name}_{DateTime.UtcNow:yyyy'-'MM'-'dd}.log";
            // A null default leaves the realm unset. A supplied value is checked to be a Guid
            // after parsing but is passed on as a string.
            fclp.Setup(arg => arg.RealmId)
                .As('r', "realm")
                .SetDefault(null)
                .WithDescription("The realm ID (Guid) of a specific realm to be optimized.");

            // The default of -1 is passed unchanged to OptimizeAosClass.
            fclp.Setup(arg => arg.OperationTimeout)
                .As('o', "operationtimeout")
                .SetDefault(-1)
                .WithDescription("The operation timeout to use");

            fclp.Setup(arg => arg.LogFilePath)
                .As('t', "trace")
                .SetDefault(defaultLogFileName)
                .WithDescription("The path of the trace file. Default is: " + defaultLogFileName);

            fclp.Setup(arg => arg.ShowVersion)
                .As('v', "version")
                .WithDescription("Show version information and exit.");

            fclp.Setup(arg => arg.ShowHelp)
                .As('h', "help")
                .WithDescription("Show version information.");

            // Registers h, help and ? as help triggers. The callback prints version details
            // followed by the generated option list.
            fclp.SetupHelp("h", "help", "?").Callback(text =>
            {
                ShowVersionInfo();
                Console.WriteLine();
                Console.Write("Command line options:");
                Console.WriteLine(text);
            });

            var result = fclp.Parse(args);
            // Help is checked first and version second, both before the error check. So -v exits
            // with success even when the required location is missing.
            if (result.HelpCalled) return (int)OptimizeExitCodes.SUCCESS;
            if (fclp.Object.ShowVersion)
            {
                ShowVersionInfo();
                return (int)OptimizeExitCodes.SUCCESS;
            }

            // The parsed Guid is discarded. This test only rejects realm strings that are not
            // Guids, which is reported as a syntax error.
            if (result.HasErrors || ((fclp.Object.RealmId != null) && !Guid.TryParse(fclp.Object.RealmId, out Guid realmId)))
            {
                Console.Error.WriteLine(result.ErrorText);
                Console.Error.WriteLine("Type \"" + Assembly.GetExecutingAssembly().GetName().Name + " --help\" to show the command line syntax.");                
                return (int)OptimizeExitCodes.COMMAND_SYNTAX_ERROR;
            }

            // Unknown options are reported but do not stop the run. For example, key "x" with
            // value "1" prints "Ignoring option -x='1'", and key "foo" with no value prints
            // "Ignoring option --foo".
            foreach (KeyValuePair<string, string> addOpt in result.AdditionalOptionsFound)
            {
                Console.Error.WriteLine(string.IsNullOrEmpty(addOpt.Value)
                    ? $"Ignoring option {((addOpt.Key.Length > 1) ? "--" : "-")}{addOpt.Key}"
                    : $"Ignoring option {((addOpt.Key.Length > 1) ? "--" : "-")}{addOpt.Key}='{addOpt.Value}'");
            }
            
            // Assigned before the try block so that the catch block always has a logger, even if
            // creating the file logger throws.
            _logger = BlankLogProvider.Instance;
            try
            {
                if (!string.IsNullOrEmpty(fclp.Object.LogFilePath))
                {
                    // GetFullPath resolves a relative trace path against the process's current
                    // directory, not the executable's folder.
                    string fullLogFilePath = Path.GetFullPath(fclp.Object.LogFilePath);
                    _logger = new LogProvider(fullLogFilePath);
                }

                // Blocks until the optimization thread has finished.
                Run(args: fclp.Object);

                // This throw is to ensure that we capture the exception in our Try catch statement
                if (_optimizeAosClass.Error != null)
                {
                    throw _optimizeAosClass.Error as Exception;
                }

                return (int)OptimizeExitCodes.SUCCESS;
            }
            catch(Exception e)
            {
                // Exceptions from creating the logger, from Run or from the rethrown Error all end
                // here and map to PROGRAM_EXECUTION_FAILED.
                Console.Error.WriteLine($"Optimization failed:");
                Console.WriteLine();
                Console.Error.WriteLine(e.Message);
                _logger.Trace(null, MethodInfo.GetCurrentMethod(), "Optimization failed", e);

                return (int)OptimizeExitCodes.PROGRAM_EXECUTION_FAILED;
            }
            finally
            {
               // Runs on success and on failure, so the console stays open until a key is pressed.
               Console.WriteLine();
               Console.WriteLine("Press Enter to exit...");
               Console.ReadKey();
            }
        }

        /// <summary>
        /// Takes object and pattern-matches it. Work starts only when args is a CommandLineOptions,
        /// which is the type Main passes.
        /// </summary>
        private static void Run(object args)
        {
            // Uses local time for the console message, while the trace log records both UTC and
            // local times.
            Console.WriteLine($"AOS Optimization Started at {DateTime.Now} ");
            LogGeneralInfo(_logger);
            if (args is CommandLineOptions cmdLineOptions)
            {
                _optimizeAosClass = new OptimizeAosClass(cmdLineOptions.BaseFolder, _logger, cmdLineOptions.RealmId, cmdLineOptions.OperationTimeout);
                // The optimization runs on a separate foreground thread; Run waits for it, so
                // Main sees the error that Runner stored.
                _programThread = new Thread(_optimizeAosClass.Runner);
                _programThread.Start();
                _programThread.Join();
            }
        }
    }
}
