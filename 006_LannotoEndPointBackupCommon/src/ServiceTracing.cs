/*
 * Sets up file and console logging for trace sources and keeps a registry of the sources it has
 * configured. InitTraceSource builds a source whose Properties carry the component name, log path
 * override, timestamp flag and job id, and Configure later reads those properties to choose
 * between two kinds of file writer. With the timestamp flag, the source gets one fixed file and is
 * stored in jobTracerObserverDict. Without it, the source gets a rolling file and is stored in
 * providersTracerObserverDict, which RollTracers walks. Lookups and removals search these two
 * dictionaries by component name or job id under _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data.Overrides;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using TraceSource = Lannoto.Common.Tracing.Sources.TraceSource;

namespace Lannoto.EndPointBackup.Common
{
    public static class ServiceTracing
    {
        /// <summary>
        /// Property keys under which Configure, the lookups and the removals read values back out
        /// of each trace source's Properties.
        /// </summary>
        public static string componentNameKey = "TracerName";
        public static string tracerPathKey = "TracerPath";
        public static string logPathOverrideKey = "LogPathOverride";
        public static string addTimeStampKey = "AddTimeStamp";
        public static string jobIdKey = "JobId";

        // Default patterns
        const string ServiceTracerPattern = "{0}.log";

        /// <summary>
        /// Sources configured with a timestamped file that never rolls. The dictionary is created
        /// on the first such Configure call.
        /// </summary>
        static Dictionary<ITraceSource, TextWriterObserver> jobTracerObserverDict;
        /// <summary>
        /// Sources configured with a rolling file; RollTracers asks each of their writers to roll.
        /// </summary>
        static Dictionary<ITraceSource, RollingTextWriterObserver> providersTracerObserverDict;

        static readonly object _lock = new object();
        /// <summary>
        /// Maximum age of a rolling log file. It is 30 days unless the configuration override
        /// supplies a non-zero value.
        /// </summary>
        static TimeSpan LogRollingTime = TimeSpan.FromDays(30);
        static ServiceTracing()
        {
            ConfigurationOverride configurationOverride = Utilities.GetConfigurationOverride();
            // A zero LogRollingTime in the override is treated as unset, so the 30-day default
            // stays.
            if (configurationOverride != null && configurationOverride.LogRollingTime != TimeSpan.Zero)
            {
                LogRollingTime = configurationOverride.LogRollingTime;
            }
        }

        public static void Configure(ITraceSource tracer)
        {

            string logPath = Paths.GetLogDir();
            // The component name is the stem of the log file name in both branches below.
            string componentName = (string)tracer.Properties[componentNameKey];
            string logPathOverride = "";
            bool addTimestamp = false;
            if (tracer.Properties.ContainsKey(logPathOverrideKey))
            {
                logPathOverride = (string)tracer.Properties[logPathOverrideKey];
            }
            if (tracer.Properties.ContainsKey(addTimeStampKey))
            {
                addTimestamp = (bool)tracer.Properties[addTimeStampKey];
            }
            if (tracer.Properties.ContainsKey(jobIdKey))
            {
                string jobIdSring = (string)tracer.Properties[jobIdKey];
            }
            // A null or empty override keeps the directory returned by Paths.GetLogDir.
            if (!string.IsNullOrEmpty(logPathOverride))
            {
                logPath = logPathOverride;
            }

            if (addTimestamp)
            {
                // The file becomes "yyyy-MM-dd HH-mm-ss_<component>.log", so each call creates a
                // new file instead of appending to an old one.
                componentName = GetTimestampedLogName(componentName);
                Utilities.CreateDirectory(logPath);
                // This wont roll over
                string traceFileName = componentName + ".log";
                string traceFilePath = Path.Combine(logPath, traceFileName);

                TextWriterObserver consoleTextWriter = new TextWriterObserver(traceFilePath);
                lock (_lock)
                {
                    if (jobTracerObserverDict == null)
                    {
                        jobTracerObserverDict = new Dictionary<ITraceSource, TextWriterObserver>();
                    }
                    // Dictionary.Add throws ArgumentException if the same tracer is configured
                    // twice.
                    jobTracerObserverDict.Add(tracer, consoleTextWriter);
                }
                tracer.AlsoDispose(consoleTextWriter);
                tracer.TraceItems.Subscribe(consoleTextWriter);
                tracer.TraceItems.Subscribe(DefaultObservers.Console);
                // Only this branch stores the file path; RenameOperationLogFile reads it back
                // under tracerPathKey.
                tracer.Properties[tracerPathKey] = traceFilePath;
            }
            else
            {
                Utilities.CreateDirectory(logPath);
                // This will roll over
                RollingTextWriterObserver consoleTextWriter = new RollingTextWriterObserver(ShouldRollTracer, () =>
                {
                    return GetTraceFileName(componentName, logPath);
                }, RollingAction);

                lock (_lock)
                {
                    if (providersTracerObserverDict == null)
                    {
                        providersTracerObserverDict = new Dictionary<ITraceSource, RollingTextWriterObserver>();
                    }
                    providersTracerObserverDict.Add(tracer, consoleTextWriter);
                }

                tracer.AlsoDispose(consoleTextWriter);
                tracer.TraceItems.Subscribe(consoleTextWriter);
                tracer.TraceItems.Subscribe(DefaultObservers.Console);
            }
        }

        /// <summary>
        /// Passes force through to RollIfRequired on every rolling writer. Writers from the
        /// timestamped branch and from CreatePluginLog are not in this dictionary and are never
        /// rolled here.
        /// </summary>
        public static void RollTracers(bool force)
        {
            if (providersTracerObserverDict != null && providersTracerObserverDict.Any())
            {
                foreach (KeyValuePair<ITraceSource, RollingTextWriterObserver> keyValuePair in providersTracerObserverDict)
                {
                    RollingTextWriterObserver rollingTextWriterObserver = keyValuePair.Value;
                    rollingTextWriterObserver.RollIfRequired(force);
                }
            }
        }

        static bool ShouldRollTracer(RollingTextWriterObserver.RollArgs rollArgs)
        {
            // Age is measured from the file's creation time in local time. For example, a file
            // created 31 days ago with the 30-day default gives true; one created 29 days ago
            // gives false.
            bool shouldRoll = (DateTime.Now - rollArgs.CreationTime.LocalDateTime) > LogRollingTime;

            return shouldRoll;
        }
        static void RollingAction(string currentLogFilePath, string newLogFilePath)
        {
            string logArchiveDir = Paths.GetLogArchiveDir();

            RollingTextWriterObserver.MoveFileToDirectory(currentLogFilePath, newLogFilePath, logArchiveDir);
        }
        static string GetTraceFileName(string componentName, string logPath)
        {
            string traceFileName = string.Format(ServiceTracerPattern, componentName);
            return Path.Combine(logPath, traceFileName);
        }

        public static string GetOpControllerFleName(Guid jobId, string jobType, bool appendInProgressSuffix = true)
        {
            if (appendInProgressSuffix)
            {
                // Uses the first four characters of the Guid text. For example, jobType "Backup"
                // and a Guid starting "3f2a" give "Backup_3f2a_InProgress".
                return jobType + "_" + jobId.ToString().Substring(0, 4) + "_InProgress";
            }
            else
            {
                return jobType + "_" + jobId.ToString().Substring(0, 4);
            }
        }

        public static string GetTimestampedLogName(string prefix = "")
        {
            // A null or whitespace-only prefix yields just the timestamp, with no separator.
            prefix = prefix ?? "";
            prefix = prefix.Trim();
            // Hyphens replace colons in the time because Windows file names cannot contain colons.
            string timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            string seperator = string.IsNullOrEmpty(prefix) ? "" : "_";
            return timeStamp + seperator + prefix;
        }

        public static TraceSource InitTraceSource(string componentString, string logPathOverride = null, bool addTimestamp = false, string jobId = null)
        {
            TraceSource tracer = new TraceSource(componentString, false);

            tracer.Properties.Add(componentNameKey, componentString);
            tracer.Properties.Add(logPathOverrideKey, logPathOverride);
            tracer.Properties.Add(addTimeStampKey, addTimestamp);
            tracer.Properties.Add(jobIdKey, jobId);
            // The lookup is by component name among sources already configured, and it runs before
            // the new tracer is registered.
            ITraceSource observedTraceSource = GetTraceObserverFromDictionary(componentString);

            // The new tracer is registered even when an existing source is returned below.
            TraceSourceManager.Instance.RegisterSource(tracer);

            // An existing source with the same component name is returned in place of the new one,
            // and system info is logged only for a fresh source.
            if (observedTraceSource != null)
            {
                tracer = (TraceSource)observedTraceSource;
            }
            else
            {
                LogSystemInfo(tracer, typeof(ServiceTracing));
            }

            return tracer;
        }

        public static void RenameOperationLogFile(ITraceSource traceSource, ResultType resultType)
        {
            try
            {
                // Only sources from Configure's timestamped branch carry this path. Any failure in
                // this method, including a missing path or a failed move, is swallowed by the
                // empty catch, and the file keeps its name.
                string currentlogFilePath = (string)traceSource.Properties[tracerPathKey];

                string currentLogFilePath = currentlogFilePath;
                // For example, "...\ts_Backup_3f2a_InProgress.log" with result R becomes
                // "...\ts_Backup_3f2a_R.log". The ".log" and "_InProgress" markers are stripped
                // before the result name is appended.
                currentLogFilePath = currentLogFilePath.Replace(".log", "");
                if (currentLogFilePath.Contains("_InProgress"))
                {
                    currentLogFilePath = currentLogFilePath.Replace("_InProgress", string.Empty);
                }

                string prefix = currentLogFilePath + "_" + resultType.ToString();
                string newLogFilePath = Path.Combine(Path.GetDirectoryName(currentlogFilePath), prefix + ".log");

                // The source is disposed before the move. File.Move throws on Windows if the file
                // is still held open for writing, and the catch would then leave the file
                // unrenamed.
                traceSource.Dispose();
                File.Move(currentlogFilePath, newLogFilePath);
            }
            catch
            {
            }
        }

        public static void LogSystemInfo(ITraceSource traceSource, object caller)
        {
            string osVersion = Utilities.GetOsVersion();
            string serverName = Utilities.GetMachineName();
            string version = Utilities.GetServiceVersion();
            Dictionary<string, string> mac_IpAddresses = Utilities.GetIpMacAddresses();
            string dotNetFrameworkVersion = Utilities.GetDotNetFrameworkVersion();
            var assemblyDetails = Assembly.GetExecutingAssembly();
            // The machine name is masked before it is logged. The dictionary holds the assembly
            // object itself, not a string.
            Dictionary<string, object> additionalInformation = new Dictionary<string, object>
            {
                { "Machine name", Utilities.MaskFirstLastCharacters(serverName) },
                { "Version (Inc. Override)" , version},
                { "OS Version", osVersion },
                { ".NET Framework Version", dotNetFrameworkVersion },
                {"Assembly Details" , assemblyDetails }
            };

            traceSource.TraceSystemInfo(caller);
            traceSource.Info("Additional Information", additionalInformation, caller, "LogSystemInfo");

            // Only each key of the address map is logged, masked through MaskIPAddress; the map's
            // values are not written.
            foreach (KeyValuePair<string, string> keyValue in mac_IpAddresses)
            {
                traceSource.Info($"IP: {Utilities.MaskIPAddress(keyValue.Key)}", caller: caller, memberName: $"LogSystemInfo");
            }
        }

        public static void CreatePluginLog(string logFilePath, object caller)
        {
            // The rolling writer's path is fixed to logFilePath. It is subscribed to
            // DefaultSources.Main but kept in neither dictionary, while the system info goes to
            // the current context's source.
            RollingTextWriterObserver consoleTextWriter = new RollingTextWriterObserver(ShouldRollTracer, () =>
            {
                return logFilePath;
            }, RollingAction);
            DefaultSources.Main.TraceItems.Subscribe(DefaultObservers.Console);
            DefaultSources.Main.TraceItems.Subscribe(consoleTextWriter);
            LogSystemInfo(TraceContext.Current.Source, caller);
        }

        public static ITraceSource GetTraceObserverFromDictionary(string traceName)
        {

            ITraceSource traceSource = null;
            lock (_lock)
            {
                // The job dictionary is searched first, and the provider dictionary only when it
                // has no match. The comparison is ordinal and case-sensitive, and the last
                // matching key enumerated wins. A null traceName throws as soon as a dictionary
                // has entries.
                if (jobTracerObserverDict != null && jobTracerObserverDict.Any())
                {
                    foreach (var source in jobTracerObserverDict.Keys)
                    {
                        string sourceComponentString = (string)source.Properties[componentNameKey];
                        if (traceName.Equals(sourceComponentString))
                        {
                            traceSource = source;
                        }
                    }
                }
                if (traceSource == null && providersTracerObserverDict != null && providersTracerObserverDict.Any())
                {
                    foreach (var source in providersTracerObserverDict.Keys)
                    {
                        string sourceComponentString = (string)source.Properties[componentNameKey];
                        if (traceName.Equals(sourceComponentString))
                        {
                            traceSource = source;
                        }
                    }
                }
            }

            return traceSource;

        }


        public static void RemoveTracerFromDictionary(string jobId)
        {
            lock (_lock)
            {
                // Keys are collected first because removing entries while enumerating Keys would
                // throw InvalidOperationException.
                List<ITraceSource> keysToRemove = new List<ITraceSource>();
                if (jobTracerObserverDict == null)
                {
                    return;
                }
                foreach (var source in jobTracerObserverDict.Keys)
                {
                    if (source.Properties.ContainsKey(jobIdKey))
                    {
                        string sourceJobId = (string)source.Properties[jobIdKey];

                        // Sources with a null job id are skipped. Entries are only dropped from
                        // the dictionary; their writers stay subscribed to the source.
                        if (sourceJobId != null && jobId.Equals(sourceJobId))
                        {
                            keysToRemove.Add(source);
                        }
                    }
                }
                foreach (var key in keysToRemove)
                {
                    jobTracerObserverDict.Remove(key);
                }
            }
        }

        /// <summary>
        /// Removes trace source from the dictionary of tracers based on the given
        /// component name.
        /// </summary>
        /// <param name="componentName">The component name to remove.</param>
        public static void RemoveTracerFromDictionaryByComponentName(string componentName)
        {
            lock (_lock)
            {
                List<ITraceSource> keysToRemove = new List<ITraceSource>();
                if (providersTracerObserverDict == null)
                {
                    return;
                }
                foreach (var source in providersTracerObserverDict.Keys)
                {
                    // This is an ordinal string comparison, and every provider source whose
                    // component name matches is removed.
                    if ((string)source.Properties[componentNameKey] == componentName)
                    {
                        keysToRemove.Add(source);
                    }
                }
                foreach (var key in keysToRemove)
                {
                    providersTracerObserverDict.Remove(key);
                }
            }
        }
    }
}
