/*
 * Runs a set of configured plugins either as a Windows service or interactively from a console.
 * Start must run first: it sets the static Logger, moves the working directory to ProductPath, and
 * then installs, uninstalls or runs under the service control manager, depending on the first
 * argument; otherwise it runs in the console until Enter is pressed. The constructor reads
 * Settings.xml and logs through Logger, so it depends on Start having set it. OnStart loads,
 * checks, creates, initializes and starts each enabled plugin and keeps those that succeed; OnStop
 * stops and disposes them in reverse order. The instance is also the IServiceHost handed to every
 * plugin for logging and for locating the config folder.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Reflection;
using Lannoto.Common.Tracing;
using System.Collections;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Observers;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Install;
using System.Linq;
using System.Diagnostics;
using Lannoto.Common.ServiceLauncher.Contracts;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Common.ServiceLauncher
{
    public sealed class LannotoSvc : ServiceBase, IServiceHost
    {
        #region Members
        /// <summary>
        /// Only StartService sets this to true. OnStart uses it to decide whether
        /// RequestAdditionalTime may be called, because there is no service control manager in
        /// console runs.
        /// </summary>
        private bool isService = false;
        /// <summary>
        /// Stays null until GetConfigFolder first resolves it, and is then reused for every later
        /// call.
        /// </summary>
        private string configFolder = null;
        /// <summary>
        /// Serves as the trace category and as the prefix of each methodName, e.g. "Lannoto Service
        /// OnStart".
        /// </summary>
        private const string category = "Lannoto Service ";
        private readonly SvcSettings settings;
        /// <summary>
        /// Stays null if OnStart finds no plugins. Otherwise it holds, in start order, only the
        /// plugins whose Init and Start both returned true, and OnStop walks it backwards.
        /// </summary>
        private List<IServicePlugin> plugins;
        /// <summary>
        /// Static, so it is shared by every instance and by the nested WindowsEventLogHelpers. It
        /// is assigned once in Start.
        /// </summary>
        private static ITraceSource Logger;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the LannotoSvc class.
        /// </summary>
        public LannotoSvc()
        {
            // The folder comes from the ConfigDir app setting or the base directory, e.g. a base
            // directory of C:\svc\ gives C:\svc\Settings.xml.
            string configPath = Path.Combine(GetConfigFolder(), "Settings.xml");
            Logger.Info($"Loading settings from: {configPath}", category);
            settings = SvcSettings.Read(configPath);

            Logger.Info($"Service: {settings.ServiceName}", category);

            // Both the service name and the event log source come from Settings.xml. AutoLog is
            // off, so ServiceBase writes no start and stop entries of its own; this class logs
            // them itself.
            ServiceName = settings.ServiceName;
            EventLog.Source = settings.ServiceName;
            AutoLog = false;
        }
        #endregion

        #region Service Entry
        /// <summary>
        /// Starts the service.
        /// </summary>
        /// <param name="args">Command line arguments.</param>
        public static void Start(string[] args, ITraceSource logger = null)
        {
            string methodName = category + MethodBase.GetCurrentMethod().Name;
            
            // A caller may inject its own trace source. Otherwise the common tracer is configured
            // and the "ServiceLog" source is used.
            if (logger == null)
            {
                ServiceTracing.ConfigureCommonTracer();
                logger = ServiceTracing.InitTraceSource("ServiceLog");
            }

            Logger = logger;

            Logger.Info($"Service {Process.GetCurrentProcess().Id} started", methodName);

            try
            {
                // The handler only records the exception. It does not keep the process alive after
                // an unhandled exception.
                AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
                {
                    Exception exceptionObject = (Exception)eventArgs.ExceptionObject;
                    Logger.Error("Receive an AppDomain.CurrentDomain.UnhandledException with exception details", exceptionObject, methodName);
                };

                WindowsEventLogHelpers.LogWindowsEvent("Starting", EventLogEntryType.Information);
                Logger.Info("Initializing...", methodName);
                
                string productPath = ConfigurationManager.AppSettings["ProductPath"];
                string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                Logger.Info($"Asm dir {assemblyPath}", methodName);
                Logger.Info($"Product Path {productPath}", methodName);

                // ProductPath is tried first relative to the assembly directory and then as given.
                // If neither folder exists, the working directory stays unchanged. For example,
                // assembly dir C:\svc with ProductPath "..\Product" tries C:\svc\..\Product first.
                if (!string.IsNullOrEmpty(productPath))
                {
                    string dirPath = Path.Combine(assemblyPath, productPath);
                    if (Directory.Exists(dirPath))
                    {
                        Directory.SetCurrentDirectory(dirPath);
                    }
                    else if (Directory.Exists(productPath))
                    {
                        Directory.SetCurrentDirectory(productPath);
                    }
                }
                
                Logger.Info($"Main .NET Version: {Environment.Version}", methodName);
                Logger.Info($"Product path set to: {Directory.GetCurrentDirectory()}", methodName);

                // Only the first argument is examined, without regard to case. An unknown switch
                // is logged and falls through to the console run below.
                if (args.Length > 0)
                {
                    switch (args[0].ToLowerInvariant())
                    {
                        case "-install":
                        case "/install":
                            InstallService();
                            // The install, uninstall and service branches return here. They skip
                            // the "Stopping" event at the end, which is written only after a
                            // console run or a caught exception.
                            return;

                        case "-uninstall":
                        case "/uninstall":
                            UninstallService();
                            return;

                        case "-service":
                        case "/service":
                            StartService();
                            return;

                        default:
                            Logger.Info("Unknown argument passed: " + args[0], methodName);
                            break;
                    }
                }

                LannotoSvc svc = new LannotoSvc();

                Logger.Info("Starting...", methodName);

                try
                {
                    // OnStart ignores its args, so null is passed.
                    svc.OnStart(null);
                    Logger.Info("Servicing... Press Enter to stop service and exit.", methodName);

                    Console.ReadLine();
                    svc.OnStop();
                }
                catch (Exception ex)
                {
                    Logger.Error("An unrecoverable error occurred with exception details", ex, methodName);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An unrecoverable error occurred with exception details", ex, methodName);
            }

            WindowsEventLogHelpers.LogWindowsEvent("Stopping", EventLogEntryType.Information);
        }
        #endregion

        #region IServiceHost interface and Trace
        /// <summary>
        /// The eventId is not written; only the message reaches the trace under the service
        /// category.
        /// </summary>
        public void LogEvent(string message, int eventId)
        {
            Logger.Info(message, category);
        }

        public void LogException(IServicePlugin plugin, Exception exception)
        {
            // Delegates to the string overload using the name the plugin reports.
            this.LogException(plugin.GetPluginName(), exception);
        }

        public void LogException(string pluginName, Exception exception)
        {
            Logger.Error($"Error: {pluginName}", exception, category);
        }

        public void LogWarning(string message, int eventId)
        {
            Logger.Warn($"Warning: {eventId} {message}", category);
        }

        public string GetConfigFolder()
        {
            // The value is resolved once. An empty or whitespace ConfigDir falls back to the
            // AppDomain base directory, and later changes to the setting are not seen.
            if (configFolder == null)
            {
                configFolder = ConfigurationManager.AppSettings["ConfigDir"];
                if (string.IsNullOrWhiteSpace(configFolder))
                {
                    configFolder = AppDomain.CurrentDomain.BaseDirectory;
                }
            }
            return configFolder;
        }
        #endregion
        #region Service Members

        /// <summary>
        /// Start this service.
        /// </summary>
        private static void StartConsole()
        {
            // Does the same as the console branch of Start, but has no exception handling around
            // OnStart and OnStop.
            string methodName = category + MethodBase.GetCurrentMethod().Name;
           
            LannotoSvc svc = new LannotoSvc();
            Logger.Info("Starting...", methodName);
            svc.OnStart(null);

            Logger.Info("Servicing... Press Enter to exit.", methodName);
            Console.ReadLine();
            svc.OnStop();
        }

        /// <summary>
        /// Install the service
        /// </summary>
        private static void InstallService()
        {
            ProjectInstaller installer = new ProjectInstaller();
            // The assemblypath value carries a quoted /service switch after the executable path.
            // The registered service therefore starts through the "/service" case in Start, which
            // calls Run.
            string[] cmdline = {"/assemblypath=" + Assembly.GetExecutingAssembly().Location + " \"/service\"" };
            installer.Context = new InstallContext(null, cmdline);
            // A new, empty state dictionary is passed because no earlier install state exists.
            IDictionary savedState = new ListDictionary();
            installer.Install(savedState);
        }

        /// <summary>
        /// Uninstall the service
        /// </summary>
        private static void UninstallService()
        {
            ServiceInstaller ins = new ServiceInstaller();
            InstallContext ctx = new InstallContext(null, null);
            ins.Context = ctx;
            // The service is removed by Constants.ServiceName, not by the name read from
            // Settings.xml.
            ins.ServiceName = Constants.ServiceName;
            ins.Uninstall(null);
        }

        /// <summary>
        /// Actual service entry point
        /// </summary>
        private static void StartService()
        {
            string methodName = category + MethodBase.GetCurrentMethod().Name;
            Logger.Info("Start service", methodName);

            // Run hands this instance to the service control manager, which then calls OnStart and
            // OnStop.
            LannotoSvc ins = new LannotoSvc { isService = true };
            Run(ins);
        }

        /// <summary>
        /// Actual start implementation of the service.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            string methodName = category + MethodBase.GetCurrentMethod().Name;
            Logger.Info("Starting...", methodName);

            try
            {
                // Start is called once when the service starts, 2 minuntes to start
                // afterwards reqeust extra time when running as service.
                DateTime start = DateTime.Now;
                // The service control manager is assumed to allow 2 minutes at first. Each time
                // the elapsed time reaches the limit, 30 seconds more are requested and the limit
                // grows by the same amount. For example, at 2:05 elapsed the limit becomes 2:30,
                // and the next request fires only after 2:30.
                TimeSpan limit = TimeSpan.FromMinutes(2);

                // Read once, after Start has already moved the working directory to ProductPath.
                string dir = Directory.GetCurrentDirectory();

                LogEvent("Starting service", (int)EventId.Start);
               
                // Returning here leaves plugins null, which OnStop allows for.
                if (settings.Plugins.Count == 0)
                {
                    Logger.Info("No plugins found to load.", methodName);
                    return;
                }

                // Load them
                Logger.Info($"Loading {settings.Plugins.Count} plugins", methodName);
                plugins = new List<IServicePlugin>();

                foreach (var plugin in settings.Plugins)
                {
                    // Request extra time on service start when required
                    if (isService && DateTime.Now - start >= limit)
                    {
                        TimeSpan ask = TimeSpan.FromSeconds(30);
                        RequestAdditionalTime((int)ask.TotalMilliseconds);
                        limit += ask;

                        Logger.Info("Warning: Extra start time requested", methodName);
                    }
                    
                    if (!plugin.Enabled)
                    {
                        continue; // Skip this plugin
                    }

                    string path = plugin.Path;

                    // A path under the working directory wins if that file exists; otherwise the
                    // configured path is used as written.
                    if (File.Exists(Path.Combine(dir, plugin.Path)))
                    {
                        path = Path.Combine(dir, plugin.Path);
                    }

                    Assembly asm;
                    try
                    {
                        // Only IOException is caught here, which includes a missing file. Any
                        // other load failure reaches the outer catch, which logs and rethrows it
                        // and fails the start.
                        asm = Assembly.LoadFrom(path);
                    }
                    catch (IOException ioe)
                    {
                        string message = $"Warning: Assembly not found: {Path.Combine(dir, plugin.Path)}. {ioe.Message}";

                        Logger.Info(message, methodName);
                        LogWarning(message, (int)EventId.PluginError);

                        continue; // Skip this plugin.
                    }

                    Logger.Info("Assembly loaded: " + path, methodName);

                    // plugin.Class must be the full type name; GetType returns null rather than
                    // throwing when it is not found.
                    Type type = asm.GetType(plugin.Class);
                    if (type == null)
                    {
                        string message = $"Warning: Type not found: {plugin.Class}, assembly: {plugin.Path}.";

                        Logger.Info(message, category);
                        LogWarning(message, (int)EventId.PluginError);

                        continue; // Skip this plugin, don't stop service
                    }

                    // Verify plugin derived from implements the IServicePlugin interface
                    if (!typeof(IServicePlugin).IsAssignableFrom(type))
                    {
                        string message = $"Warning: Type not supported: {plugin.Class}, assembly: {plugin.Path}.";

                        Logger.Info(message, methodName);
                        LogWarning(message, (int)EventId.PluginError);

                        continue; // Skip plugin, don't stop service
                    }

                    // Load the class
                    Logger.Info("Loading plugin from assembly " + plugin.Path + ", " + plugin.Class, methodName);

                    try
                    {
                        AppDomain domain = AppDomain.CurrentDomain;
                        if (plugin.Isolated)
                        {
                            // Create isolated domain
                            int pluginIndex = settings.Plugins.IndexOf(plugin);
                            domain = AppDomain.CreateDomain(GetUniqueAppDomainName(plugin.Class, pluginIndex));
                        }

                        // The instance is created from plugin.Path as configured, not from the
                        // path resolved against dir above. The as-cast yields null when the result
                        // is not an IServicePlugin.
                        IServicePlugin servicePlugin = domain.CreateInstanceFromAndUnwrap(plugin.Path, plugin.Class) as IServicePlugin;
                        if (servicePlugin != null)
                        {
                            // Initialize the plugin implementation
                            Logger.Info("Initializating plugin", category);

                            // The host passed in is this instance. A plugin that fails Init or
                            // Start is not added to plugins, so OnStop never stops or disposes it.
                            if (!servicePlugin.Init(this))
                            {
                                Logger.Info("Warning: Cannot initialize plugin", category);
                                continue; // Skip this plugin
                            }

                            // Start the plugin
                            Logger.Info("Starting plugin: " + servicePlugin.GetPluginName(), methodName);

                            if (!servicePlugin.Start())
                            {
                                Logger.Info("Cannot start: " + servicePlugin.GetPluginName(), methodName);
                                continue; // Skip this plugin
                            }

                            // Add em to the plugin for stopping
                            plugins.Add(servicePlugin);
                            
                        }
                        else
                        {
                            Logger.Info($"Warning: {plugin.Class} does not derive from {nameof(IServicePlugin)}", methodName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error: Unhandled error", ex, methodName);
                        // The rethrow aborts the loop, so the remaining plugins are not loaded.
                        // Plugins already started stay in the list.
                        throw;
                    }
                }

                Logger.Info($"Service started. Total time taken: {(DateTime.Now - start).TotalSeconds}sec", methodName);                
            }
            catch (Exception ex)
            {
                Logger.Error($"Error: Unhandled error: {ex}", methodName);
                throw;
            }
        }

        /// <summary>
        /// Actual stop implementation of the service.
        /// </summary>
        protected override void OnStop()
        {
            string methodName = category + MethodBase.GetCurrentMethod().Name;
            Logger.Info("Stopping...", methodName);

            DateTime start = DateTime.Now;
            LogEvent("Stopping service", (int)EventId.Stop);

            try
            {
                IServicePlugin plugin = null;
                if (plugins != null)
                {
                    // The copy is indexed while the count comes from the original. Iterating from
                    // the end stops the last started plugin first.
                    List<IServicePlugin> copy = new List<IServicePlugin>(plugins);
                    for (int ix = plugins.Count - 1; ix >= 0; --ix)
                    {
                        try
                        {
                            // Kept outside the try so the catch can name the plugin that failed.
                            // Each failure is logged and the loop moves on to the next plugin.
                            plugin = copy[ix];
                            Logger.Info("Stopping plugin: " + plugin.GetPluginName(), methodName);
                            
                            plugin.Stop();
                            plugin?.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Error: Cannot stop plugin: {plugin?.GetPluginName()} error", ex, methodName);
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                Logger.Error($"Error: Unhandled error", ex, methodName);
            }

            Logger.Info($"Service stopped. Total time taken: {(DateTime.Now - start).TotalSeconds}sec", methodName);
        }

        /// <summary>
        /// ServiceBase derives from MarshalByRefObject. Plugins in isolated AppDomains hold a
        /// remoting proxy to this host through Init(this), and a null lease means that proxy never
        /// expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // Infinite lifetime (required when loading 'protected' DLL's).
            // Prevents throwing errors when channel couldn't be automatically
            // being re-established by .NET.
            return null;
        }

        private string GetUniqueAppDomainName(string pluginClass, int index)
        {
            // Joins the class name and the settings index with an underscore.
            return string.Format("{0}_{1}", pluginClass, index);
        }
        #endregion
        /// <summary>
        /// Matches the name exactly and with case sensitivity. It returns every plugin with that
        /// name, or an empty list when none match.
        /// </summary>
        public List<IServicePlugin> GetServicePlugin(string pluginName)
        {
            var list = new List<IServicePlugin>();
            foreach (var plugin in this.plugins)
            {
                if (plugin.GetPluginName() == pluginName)
                {
                    list.Add(plugin);
                }
            }

            return list;
        }

        public static class WindowsEventLogHelpers
        {
            public static void LogWindowsEvent(string message, EventLogEntryType type)
            {
                // The source is named after the executing assembly and written to the Application
                // log. It is created on first use if it does not already exist.
                string eventSourceName = Assembly.GetExecutingAssembly().GetName().Name;
                try
                {
                    if (!EventLog.SourceExists(eventSourceName))
                    {
                        EventLog.CreateEventSource(eventSourceName, "Application");
                    }

                    using (EventLog eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = eventSourceName;
                        eventLog.WriteEntry(message, type);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as being unable to create the source, is swallowed. It is
                    // reported as a warning only when Logger has been set.
                    Logger?.Warn($"Windows event log unavailable: {message} ({ex.Message})", category);
                }
            }
        }

        /// <summary>
        /// These numbers are passed to LogEvent and LogWarning. Only LogWarning includes the number
        /// in the text it writes.
        /// </summary>
        private enum EventId
        {
            Start = 5000,
            PluginError = 5001,
            Stop = 5002,
        }
    }
}
